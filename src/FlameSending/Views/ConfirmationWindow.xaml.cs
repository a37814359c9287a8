/*
 * Modal prompt that shows localized text for a message key; Accept sets DialogResult true, which
 * closes it.
 */
using System.Windows;
using FlameSending.Services;

namespace FlameSending.Views;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow(string messageKey)
    {
        InitializeComponent();
        Prompt.Text = LocalizationService.Current[messageKey];
    }

    private void Accept(object sender, RoutedEventArgs e) => DialogResult = true;
}
