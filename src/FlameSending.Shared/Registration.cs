/*
 * Holds a login with a password and its repeated entry; the record itself checks nothing.
 */
namespace FlameSending.Shared;

public record Registration(string Login, string Password, string RepeatPassword);
