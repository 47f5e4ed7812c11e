/*
 * Displays a heading, a message and a detail text in named text elements from the window's markup,
 * with an icon chosen by message type. The full constructor fills all three texts and swaps icons
 * for errors. The string properties read and write those same elements directly, and the confirm
 * button closes the window.
 */
using System.Windows;

namespace Jalnovel.WPF.Resources.Controls
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        public MessageWindow(string heading, string message, string detail, MessageType dialogType)
        {
            // This must run first, because the named elements such as headerText exist only after
            // the markup loads.
            InitializeComponent();
            headerText.Text = heading;
            messageText.Text = message;
            detailText.Text = detail;

            // Only Error changes the icons; Information leaves both icons as the markup sets them.
            if(dialogType == MessageType.Error)
            {
                // Hidden keeps the icon's layout space, so the text does not shift when the icons
                // swap.
                iconInformation.Visibility = Visibility.Hidden;
                iconExclamation.Visibility = Visibility.Visible;
            }    
        }

        //Handle custom properties
        #region Header (string)
        public string HeaderText
        {
            get { return headerText.Text; }
            set { headerText.Text = value; }
        }
        #endregion

        #region Message (string)
        public string MessageText
        {
            get { return messageText.Text; }
            set { messageText.Text = value; }
        }
        #endregion

        #region Detail (string)
        public string DetailText
        {
            get { return detailText.Text; }
            set { detailText.Text = value; }
        }
        #endregion

        //Handle custom methods
        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    public enum MessageType
    {
        /// <summary>
        /// Numbering starts at 1, so default(MessageType), which is 0, matches neither member.
        /// </summary>
        Information = 1,
        Error = 2,
    }
}
