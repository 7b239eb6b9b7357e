/*
 * Builds a licensing panel that shows the licence status, the machine code with a copy button, and
 * a key entry box. It also adds Activate, Remove key and Buy licence buttons, all working against
 * one CwrLicence. Each action that can change the licence writes its outcome to the message line
 * and then calls Refresh. Refresh re-reads the status and fires the owner's change callback.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanreTia.Licensing
{
    public class LicencePanel : StackPanel
    {
        private readonly CwrLicence _lic;
        /// <summary>
        /// Optional callback run at the end of every Refresh, including the call at the end of the
        /// constructor; a null value is allowed because it is invoked with ?.
        /// </summary>
        private readonly Action _changed;

        /// <summary>
        /// Gives every button in the panel the same padding and right margin, so buttons sit evenly
        /// spaced in their horizontal rows.
        /// </summary>
        private static Button Btn(string text)
        {
            return new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 8, 0) };
        }

        private readonly TextBlock _status = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        /// <summary>
        /// Shared message line for the outcome of the last click; it stays empty until a handler
        /// writes to it.
        /// </summary>
        private readonly TextBlock _msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Multi-line monospaced box, so a long pasted key can wrap and scroll instead of being cut
        /// off.
        /// </summary>
        private readonly TextBox _key = new TextBox
        {
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Height = 80,
            FontFamily = new FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public LicencePanel(CwrLicence lic, string title, string what, Action changed)
        {
            _lic = lic;
            _changed = changed;
            Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 20, 0, 6) });
            Children.Add(new TextBlock { Text = what, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            Children.Add(_status);
            Children.Add(new TextBlock { Text = "Machine code (enter it at checkout - the key is locked to this PC):" });

            var codeRow = new StackPanel { Orientation = Orientation.Horizontal };
            var code = new TextBox
            {
                Text = lic.MachineCode,
                IsReadOnly = true,
                Width = 200,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                Margin = new Thickness(0, 4, 8, 0)
            };
            var copy = Btn("Copy");
            copy.Click += (s, e) =>
            {
                try
                {
                    // If the clipboard call throws, the empty catch leaves the message line
                    // unchanged, so no confirmation appears.
                    Clipboard.SetText(lic.MachineCode);
                    _msg.Text = "Machine code copied.";
                }
                catch { }
            };
            codeRow.Children.Add(code);
            codeRow.Children.Add(copy);
            Children.Add(codeRow);

            Children.Add(new TextBlock { Text = "Licence key (paste the whole key from the email - it starts CWR1-):", Margin = new Thickness(0, 10, 0, 4) });
            Children.Add(_key);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var activate = Btn("Activate");
            activate.Click += (s, e) =>
            {
                bool ok = _lic.Activate(_key.Text, out var message);
                _msg.Text = message;
                _msg.Foreground = ok ? Brushes.LimeGreen : Brushes.OrangeRed;
                // The key is cleared only on success, so a rejected key stays in the box for the
                // user to correct.
                if (ok) _key.Text = "";
                // Refresh runs after both success and failure, so the status line and the change
                // callback always follow an activation attempt.
                Refresh();
            };
            var remove = Btn("Remove key");
            remove.Click += (s, e) =>
            {
                // Nothing changes unless the user answers Yes; the dialog uses the panel title as
                // its caption.
                if (MessageBox.Show("Remove the licence key from this PC?", title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _lic.RemoveKey();
                    _msg.Text = "Key removed.";
                    Refresh();
                }
            };
            var buy = Btn("Buy licence");
            buy.Click += (s, e) =>
            {
                try
                {
                    Process.Start(_lic.BuyUrl);
                    _msg.Text = "Opening " + _lic.BuyUrl;
                }
                catch (Exception ex)
                {
                    // When the URL cannot be started, the message still shows the address and the
                    // exception text, so the user can open it by hand.
                    _msg.Text = "Open " + _lic.BuyUrl + " (" + ex.Message + ")";
                }
            };
            buttons.Children.Add(activate);
            buttons.Children.Add(remove);
            buttons.Children.Add(buy);
            Children.Add(buttons);
            Children.Add(_msg);
            Refresh();
        }

        public void Refresh()
        {
            var st = _lic.Status();
            _status.Text = st.Message;
            // "licensed" shows green and "trial" orange; any other state value shows orange-red.
            _status.Foreground = st.State == "licensed" ? Brushes.LimeGreen
                : st.State == "trial" ? Brushes.Orange
                : Brushes.OrangeRed;
            _changed?.Invoke();
        }
    }
}
