using System.Windows;
using System.Windows.Controls;

namespace Jalnovel.WPF.Resources.Controls
{
    /// <summary>
    /// Interaction logic for StatusBox.xaml
    /// </summary>
    public partial class StatusBox : UserControl
    {
        //Attributes
        private static string cardTitle = "RFID Card Status";
        private static string readerTitle = "RFID Reader Status";
        private static string toolTagTitle = "Tag Status";

        /// <summary>
        /// These starting values match the XAML defaults: reader icon, reader title and grey status
        /// dot.
        /// </summary>
        private StatusBoxStatusName status = StatusBoxStatusName.Default;
        private StatusBoxType statusBoxType = StatusBoxType.Reader;

        public StatusBox()
        {
            InitializeComponent();
        }

        public StatusBox(StatusBoxType boxType)
        {
            InitializeComponent();
            // Runs after InitializeComponent, because it uses the named elements created there.
            ChangeStatusBoxType(boxType);
        }

        public StatusBox(StatusBoxType boxType, StatusBoxStatusName statusName)
        {
            InitializeComponent();
            ChangeStatusBoxType(boxType);
            Status = statusName;
        }

        //StatusBoxType Property
        #region StatusBoxType
        public StatusBoxType StatusBoxType
        {
            get
            {
                return statusBoxType;
            }

            set
            {
                // This value is not a dependency property, so it cannot be bound or styled; set it
                // from code or as a plain XAML value.
                ChangeStatusBoxType(value);
            }
        }

        //Handles changing the status, shows the matching status icon
        private void ChangeStatus(StatusBoxStatusName newStatus)
        {
            // Hiding all three first leaves at most one status icon visible. An undefined enum
            // value leaves none shown.
            HideAllStateIcons();

            switch (newStatus)
            {
                case StatusBoxStatusName.Default:
                    statusDefault.Visibility = Visibility.Visible;
                    break;
                case StatusBoxStatusName.Negative:
                    statusCross.Visibility = Visibility.Visible;
                    break;
                case StatusBoxStatusName.Positive:
                    statusTick.Visibility = Visibility.Visible;
                    break;
            }
            status = newStatus;
        }
        #endregion

        #region Status Property
        public StatusBoxStatusName Status
        {
            get
            {
                // Reads the dependency property rather than the status field, so bound and styled
                // values are returned.
                return (StatusBoxStatusName)GetValue(StatusProperty);
            }
            set
            {
                // Setting a new value also raises OnStatusPropertyChanged, which shows the same
                // icon again.
                ChangeStatus(value);
                SetValue(StatusProperty, value);
            }
        }

        public static readonly DependencyProperty StatusProperty =
       DependencyProperty.Register("Status", typeof(StatusBoxStatusName), typeof(StatusBox),
          new FrameworkPropertyMetadata(StatusBoxStatusName.Default, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnStatusPropertyChanged));

        /// <summary>
        /// Runs when a binding or style changes the value, so the icons update even when the CLR
        /// setter is bypassed. Only the icons change here: a local value set from here would
        /// replace the binding or hide the style.
        /// </summary>
        private static void OnStatusPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs changedEventArgs)
        {
            (dependencyObject as StatusBox).ChangeStatus((StatusBoxStatusName) changedEventArgs.NewValue);
        }
        #endregion

        //Handles changing the StatusBox type, changes the text and Icon accordingly
        private void ChangeStatusBoxType(StatusBoxType boxType)
        {
            // The three type icons share one 32x32 cell. Hidden keeps that cell's size while only
            // one icon is shown.
            HideTitleIcons();

            switch (boxType)
            {
                case StatusBoxType.Reader:
                    readerIcon.Visibility = Visibility.Visible;
                    statusBoxTitle.Text = readerTitle;
                    break;
                case StatusBoxType.Card:
                    cardIcon.Visibility = Visibility.Visible;
                    statusBoxTitle.Text = cardTitle;
                    break;
                case StatusBoxType.ToolTag:
                    toolTagIcon.Visibility = Visibility.Visible;
                    statusBoxTitle.Text = toolTagTitle;
                    break;
                default:
                    // An undefined type shows no icon and an empty title, but the value is still
                    // stored.
                    statusBoxTitle.Text = string.Empty;
                    break;
            }
            statusBoxType = boxType;
        }

        //Hides all status icons on the UI
        private void HideAllStateIcons()
        {
            statusDefault.Visibility = Visibility.Hidden;
            statusCross.Visibility = Visibility.Hidden;
            statusTick.Visibility = Visibility.Hidden;
        }

        //Hides all title icons on the UI
        private void HideTitleIcons()
        {
            readerIcon.Visibility = Visibility.Hidden;
            cardIcon.Visibility = Visibility.Hidden;
            toolTagIcon.Visibility = Visibility.Hidden;
        }
    }

    public enum StatusBoxStatusName
    {
        Default = 1,
        Positive = 2,
        Negative = 3,
    }

    public enum StatusBoxType
    {
        Reader = 1,
        Card = 2,
        ToolTag = 3,
    }
}
