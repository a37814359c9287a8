namespace FlameSending.Services;

/// <summary>
/// Decides when the app may show the access reminder.
/// <para>
/// Once access is allowed the reminder is cleared and its state reset
/// immediately, without waiting for another transition.
/// </para>
/// </summary>
public sealed class AccessReminder
{
    /// <summary>
    /// Set once the reminder has been shown for the current denied period, so Update shows it at
    /// most once until access is allowed again.
    /// </summary>
    private bool introduced;

    public bool Visible { get; private set; }

    public int Attempts { get; private set; }

    public bool Update(bool running, bool allowed)
    {
        if (allowed)
        {
            Visible = false;
            Attempts = 0;
            introduced = false;
            return false;
        }
        if (!running)
        {
            Visible = false;
            return false;
        }
        if (introduced)
            return false;

        introduced = true;
        Visible = true;
        return true;
    }

    public bool Attempt(bool running, bool allowed)
    {
        if (Update(running, allowed))
            return true;
        if (!running || allowed || Visible)
            return false;

        // Attempts count only while running, denied and hidden; every fifth such attempt shows the
        // reminder again and restarts the count.
        Attempts++;
        if (Attempts < 5)
            return false;

        Visible = true;
        Attempts = 0;
        return true;
    }

    public void Dismiss()
    {
        Visible = false;
        Attempts = 0;
    }
}
