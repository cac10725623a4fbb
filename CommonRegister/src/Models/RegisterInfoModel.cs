/*
 * Holds five registration strings as bindable properties. Each setter stores the value and raises
 * PropertyChanged through BaseModel's lambda overload, which reads the name from the expression
 * body, so renaming a property also renames its notification.
 */
namespace CommonRegister.Models
{
    /// <summary>
    /// The registration details the activation window shows.
    /// </summary>
    public class RegisterInfoModel : BaseModel
    {
        private string _registerEmail;
        public string RegisterEmail
        {
            get { return _registerEmail; }
            set
            {
                _registerEmail = value;
                // Raised on every assignment, even when the value is unchanged, so bindings
                // refresh each time.
                OnPropertyChanged(p => RegisterEmail);
            }
        }

        private string _registerVersion;
        public string RegisterVersion
        {
            get { return _registerVersion; }
            set
            {
                _registerVersion = value;
                OnPropertyChanged(p => RegisterVersion);
            }
        }

        private string _registerDeviceLimitInfo;
        public string RegisterDeviceLimitInfo
        {
            get { return _registerDeviceLimitInfo; }
            set
            {
                _registerDeviceLimitInfo = value;
                OnPropertyChanged(p => RegisterDeviceLimitInfo);
            }
        }

        private string _registerPCLimitInfo;
        public string RegisterPCLimitInfo
        {
            get { return _registerPCLimitInfo; }
            set
            {
                _registerPCLimitInfo = value;
                OnPropertyChanged(p => RegisterPCLimitInfo);
            }
        }

        private string _registerExpDate;
        public string RegisterExpDate
        {
            get { return _registerExpDate; }
            set
            {
                _registerExpDate = value;
                // Kept as a string, so any date formatting is done by whoever sets it.
                OnPropertyChanged(p => RegisterExpDate);
            }
        }
    }
}
