using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using ModuleShared;
using Newtonsoft.Json;

namespace Installer.ViewModels
{
    /// <summary>The instances, kept in a JSON file in AMP's folder, and the instance being created.</summary>
    public class InstanceListVM : ViewModelBase
    {
        private static readonly string ListPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaNix", "AMP", "Instances.json");
        private readonly ILogger auditLog;

        public ObservableCollection<InstanceVM> Instances { get; }
        public NewInstanceVM NewInstance { get; private set; } = new NewInstanceVM();
        public bool CreateEnabled { get; private set; }
        public string? CreateMessage { get; private set; }

        public Visibility UpdateAvailableVisible =>
            Instances.Any(i => Version.TryParse(i.AMPVersion, out var version) && version > Version.Parse(MainWindow.ApplicationVersion)) ? Visibility.Visible : Visibility.Collapsed;

        public InstanceListVM(ILogger log, ILogger auditLog, IPlatformInfo platform)
        {
            this.auditLog = auditLog;
            Instances = File.Exists(ListPath) ? JsonConvert.DeserializeObject<ObservableCollection<InstanceVM>>(File.ReadAllText(ListPath))! : new ObservableCollection<InstanceVM>();
            log.Info($"Instance manager {MainWindow.ApplicationVersion} on {platform.PlatformName}: {Instances.Count} instances listed");
            RefreshCreateState();
        }

        public void RefreshCreateState()
        {
            var result = new InstancePasswordValidationRule().Validate(NewInstance, CultureInfo.CurrentCulture);
            CreateEnabled = result.IsValid;
            CreateMessage = result.ErrorContent as string;
            OnPropertyChanged(nameof(CreateEnabled));
            OnPropertyChanged(nameof(CreateMessage));
        }

        /// <summary>Adds the new instance with this program's version and a salted hash of its password, and saves the list.</summary>
        public void CreateInstance()
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(NewInstance.AdminPassword, salt, 100000, HashAlgorithmName.SHA256, 32);
            NewInstance.AdminPasswordHash = $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
            NewInstance.AMPVersion = MainWindow.ApplicationVersion;
            Instances.Add(JsonConvert.DeserializeObject<InstanceVM>(JsonConvert.SerializeObject(NewInstance))!);
            File.WriteAllText(ListPath, JsonConvert.SerializeObject(Instances, Formatting.Indented));
            auditLog.Info($"Created instance {NewInstance.InstanceName}");

            NewInstance = new NewInstanceVM();
            OnPropertyChanged(nameof(NewInstance));
            RefreshCreateState();
        }
    }
}
