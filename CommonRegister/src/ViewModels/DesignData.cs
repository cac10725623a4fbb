/*
 * Holds design settings for the register and feedback windows. Colors, font sizes, icon path and
 * title height are kept as strings, and DesignData groups one RegisterData with one FeedBackData.
 */
namespace CommonRegister.ViewModels
{
    class DesignData
    {
        public RegisterData registerData;
        public FeedBackData feedBackData;
    }

    class RegisterData
    {
        /// <summary>
        /// Starts as true, while every other setting here starts as null until it is assigned.
        /// </summary>
        public bool IsShowDeviceLimit { get; set; } = true;

        public string CheckBoxAndAddImageColor { get; set; }
        public string TitleBackColor { get; set; }
        public string CloseForeColor { get; set; }
        public string TextForeColor { get; set; }
        public string ButtonBackColor { get; set; }
        public string BuyButtonBackColor { get; set; }
        public string LinkForeColor { get; set; }
        public string TextFontSize { get; set; }
        public string IconPath { get; set; }
        public string TitleHeightPx { get; set; }
        public string SuccessIconColor { get; set; }
        public string FailedIconColor { get; set; }
    }

    /// <summary>
    /// Because this is a struct, a FeedBackData copied into a local or passed to a method is a
    /// separate copy. Changing that copy leaves the feedBackData field unchanged.
    /// </summary>
    struct FeedBackData
    {
        public string TitleBackColor { get; set; }
        public string TextForeColor { get; set; }
        public string CloseForeColor { get; set; }
        public string SubmitBtnBackColor { get; set; }
        public string LinkForeColor { get; set; }
        public string MsgButtonBackColor { get; set; }
        public string TextFontSize { get; set; }
        public string SuccessIconColor { get; set; }
        public string FailedIconColor { get; set; }
    }
}
