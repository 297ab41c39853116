using System;
using System.Windows.Input;
using Obbeto.Civil.Infrastructure;

namespace CivilKit.Shared.Licensing
{
    /// <summary>Панель лицензии в палитре: состояние, ввод ключа и активация.</summary>
    public sealed class LicensePanel : ObservableObject
    {
        readonly ProductLicense _license;
        readonly Action<string> _status;
        string? _key;

        public LicensePanel(ProductLicense license, string title, Action<string> status)
        {
            _license = license;
            Title = title;
            _status = status;
            ActivateCommand = new RelayCommand(_ => Activate());
        }

        public string Title { get; }
        public bool LicenseOk => _license.CanUse;
        public string StateText => LicenseOk ? "Лицензия активна" : _license.DenyReason();
        public string? Key { get => _key; set => Set(ref _key, value); }
        public ICommand ActivateCommand { get; }

        void Activate()
        {
            bool was = LicenseOk;
            _license.Activate(Key, out var message);
            _status(message);
            // LicenseOk and StateText are computed, so they are announced by hand, and only when
            // activation changed the state. The message is reported either way.
            if (LicenseOk == was) return;
            OnPropertyChanged(nameof(LicenseOk));
            OnPropertyChanged(nameof(StateText));
        }
    }
}
