/*
 * Shows a window with arbitrary content and one button for each supplied button content, then
 * reports which button was pressed. The constructor builds the buttons and stores them in order.
 * The shared click handler finds the sender's position in that array, stores it in Result and
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace ModMerge.Dialogs
{
    public partial class MultiDialog : Window
    {
        private readonly Button[] _buttons;
        public MultiDialog(string title, object content, params object[] buttonContents)
        {
            InitializeComponent();
            // Result stays null unless a button is clicked, so closing the window any other way
            // leaves it null.
            Result = null;
            if (title != null)
                Title = title;
            else
                WindowStyle = WindowStyle.None;
            contentLabel.Content = content;
            _buttons = new Button[buttonContents.Length];
            for(var i = 0; i < _buttons.Length; i++)
            {
                _buttons[i] = new Button()
                {
                    Content = buttonContents[i]
                };
                _buttons[i].Click += MultiDialogClick;
                _buttons[i].Margin = new Thickness(5);
                _buttons[i].Padding = new Thickness(5);
                buttonStackPanel.Children.Add(_buttons[i]);
            }
        }

        private void MultiDialogClick(object sender, RoutedEventArgs e)
        {
            for(var i = 0; i < _buttons.Length; i++)
            {
                // Buttons are matched by reference. The index is the position of the content
                // argument, so the third button content gives Result 2.
                if(_buttons[i] == sender)
                {
                    Result = i;
                    break;
                }
            }
            Close();
        }

        public int? Result { get; set; }
   }
}
