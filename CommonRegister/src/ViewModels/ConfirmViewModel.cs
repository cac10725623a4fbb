/*
 * Keeps one shared view model for a confirmation window, created on first use. Its OK command runs
 * whatever Close callback a view has assigned, then sets the main view model's register state back
 * to CanRegister.
 */
using System;
using CommonRegister.Models;
using CommonRegister.Helpers;

namespace CommonRegister.ViewModels
{
    class ConfirmViewModel : BaseModel, IViewFace
    {

        private static ConfirmViewModel _instance;
        private static object _lockObj = new object();

        public static ConfirmViewModel Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConfirmViewModel();
                        }
                    }
                }
                return _instance;
            }
        }

        private VMCommand _okCommand;
        public VMCommand OKCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    // Made on first read and reused on later reads, so bindings all get the same
                    // command.
                    _okCommand = new VMCommand(CloseWin);
                }
                return _okCommand;
            }
        }

        public Action Cancel { get; set; }
        public Action Close { get; set; }
        public Action Sure { get; set; }

        private void CloseWin(object para)
        {
            // With no Close handler set, only the state reset below takes effect.
            Close?.Invoke();
            MainViewModel.Instance.RgState = RegisterState.CanRegister;
        }
    }
}
