/*
 * Shows the progress and outcome of a feedback send in one reusable window. The constructor and
 * later calls to FeedBackMessageBox switch the images, buttons and text for the current state. The
 * remembered state decides whether closing the box also closes its owner.
 */
using System.Windows;
using System.Windows.Input;
using CommonRegister.Helpers;

namespace CommonRegister.Views
{
    /// <summary>
    /// The feedback message box: sending, sent or failed.
    /// </summary>
    public partial class DialogMessageBox : Window
    {
        /// <summary>
        /// Last state shown; read on close to tell a successful send from the others.
        /// </summary>
        private FeedBackState _state;

        public DialogMessageBox(FeedBackState feedBackState)
        {
            InitializeComponent();
            FeedBackMessageBox(feedBackState);
        }

        /// <summary>
        /// Shows the given state; while sending there is nothing to close.
        /// </summary>
        public void FeedBackMessageBox(FeedBackState feedBackState)
        {
            _state = feedBackState;
            img_Success.Visibility = feedBackState == FeedBackState.SendSuccess ? Visibility.Visible : Visibility.Collapsed;
            img_Error.Visibility = feedBackState == FeedBackState.SendFailed ? Visibility.Visible : Visibility.Collapsed;
            // While sending, both buttons are collapsed, so the box can't be dismissed until a
            // later call sets an end state.
            btn_OK.Visibility = feedBackState == FeedBackState.IsSending ? Visibility.Collapsed : Visibility.Visible;
            btn_close.Visibility = btn_OK.Visibility;
            switch (feedBackState)
            {
                case FeedBackState.IsSending:
                    tb_Message.Text = "Sending your feedback...";
                    break;
                case FeedBackState.SendSuccess:
                    tb_Message.Text = "Thank you, your feedback has been sent.";
                    break;
                case FeedBackState.SendFailed:
                    tb_Message.Text = "Your feedback could not be sent. Please try again.";
                    break;
            }
        }

        /// <summary>
        /// After a successful send the feedback window, already hidden, closes with this box.
        /// </summary>
        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Only a success closes the owner; after a failure the owner stays open.
            if (_state == FeedBackState.SendSuccess && Owner != null)
            {
                Owner.Close();
            }
        }

        private void TitleBarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button isn't down, as on a right-click; the exception
            // is swallowed.
            try { this.DragMove(); }
            catch { }
        }
    }
}
