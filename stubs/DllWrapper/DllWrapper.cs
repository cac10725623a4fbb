// Stand-in for the maker's licence and feedback client DllWrapper, which is not to be had here.
// It holds only the members CommonRegister calls. As a licence server's stand-in it always
// refuses: nothing is ever stored as registered. Feedback is written to an outbox folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DllWrapper.Register
{
    public enum RegisterResult
    {
        Success,
        Failed,
        InvalidCode,
        InvaliAccount,
        DeviceLimitExcceded,
        CodeLimitExceeded,
        Blacklist,
        OutOfNetWork,
        RecordPcLimitExceed,
        eventNull,
        EmailFormatError,
        CodeUnValid,
        CodeInValid,
        CodeDateInValid,
        DeviceCountInValid,
        Uncertificated,
        NoExistCodeOrCodeNotActive,
        Interneterror,
        DeviceExist,
        NoValid,
    }

    public delegate void CheckRegisterValidEventHandler(object sender, RegisterResult result);

    public class LicenceInfo
    {
        public string Key { get; set; } = string.Empty;
        public int DeviceLimit { get; set; }
        public int PCLimit { get; set; }
        public int TimeLimit { get; set; }
        public long ExpireTime { get; set; }
    }

    /// <summary>
    /// A page the licence server asks the host to show on start; the stand-in never asks for one.
    /// </summary>
    public class WebPage
    {
    }

    public class RegisterWrapper
    {
        private readonly object _lock = new object();
        private readonly List<string> _deviceIds = new List<string>();
        private string _pendingEmail;
        private string _pendingCode;

        public event CheckRegisterValidEventHandler CheckRegisterValidEvent;

        public bool IsRegsitered() => false;

        /// <summary>
        /// Keeps the pair for the next CheckRegisterInfoValid, which the stand-in always refuses.
        /// </summary>
        public bool Register(string email, string code)
        {
            lock (_lock)
            {
                _pendingEmail = email;
                _pendingCode = code;
            }
            return true;
        }

        /// <summary>
        /// Raises CheckRegisterValidEvent on a worker thread: InvalidCode for a pending
        /// registration, NoValid when there is none.
        /// </summary>
        public void CheckRegisterInfoValid(bool online)
        {
            RegisterResult result;
            lock (_lock)
            {
                result = _pendingCode != null ? RegisterResult.InvalidCode : RegisterResult.NoValid;
            }
            Task.Run(() => CheckRegisterValidEvent?.Invoke(this, result));
        }

        public void RemoveRegisterInfo()
        {
            lock (_lock)
            {
                _pendingEmail = null;
                _pendingCode = null;
            }
        }

        public string GetRegEmail() => string.Empty;

        public string GetRegCode() => string.Empty;

        public LicenceInfo GetLicenceInfo() => new LicenceInfo();

        public int GetUsedDeviceCount()
        {
            lock (_lock) return _deviceIds.Count;
        }

        public int GetRecordPCCount() => 0;

        public long GetExpiresTime() => 0;

        public bool ExistDeviceID(string deviceId)
        {
            lock (_lock) return _deviceIds.Contains(deviceId);
        }

        public void AddDeviceID(string deviceId)
        {
            lock (_lock) _deviceIds.Add(deviceId);
        }

        public WebPage CheckWebPageUrlOnStart() => null;
    }
}

namespace DllWrapper.Weblog
{
    public static class Register
    {
        private static readonly global::DllWrapper.Register.RegisterWrapper _instance = new global::DllWrapper.Register.RegisterWrapper();

        public static global::DllWrapper.Register.RegisterWrapper Instance() => _instance;
    }
}

namespace DllWrapper.FeedBack
{
    public static class FeedBack
    {
        /// <summary>
        /// Writes the message, and a copy of the attachment when there is one, into a new folder
        /// of the outbox in the user's temp directory; returns whether it did.
        /// </summary>
        public static bool SendMail(int pid, string email, string content, string attachmentPath)
        {
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "DllWrapper", "outbox", DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "message.txt"), "pid: " + pid + "\nfrom: " + email + "\n\n" + content);
                if (!string.IsNullOrEmpty(attachmentPath))
                {
                    File.Copy(attachmentPath, Path.Combine(folder, Path.GetFileName(attachmentPath)));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
