/*
 * Tracks a licence through a SignalR hub and falls back to a trial countdown kept in the current
 * user's registry once the hub is unreachable or disconnects. StartAsync opens or creates the
 * trial key, builds the connection, registers the response handlers, sends an initialization
 * request if connected, then calls Validation. Validation polls while connected, then counts the
 * stored seconds down. StopAsync cancels that loop and releases the keys and connection.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;
using Microsoft.Win32;
using DeviceId;
using System.Threading;
using System.Linq;

namespace LordeTec
{
    public class LicenceValidationClient
    {
        public event Action<bool> OnVlaidationStatusChanged;
        public event Action OnStartTrialPeriod;
        public event Action OnTrialPeriodEnded;

        /// <summary>
        /// Concatenated with "userhub" in StartAsync, so it keeps its trailing slash and must be
        /// set before that call.
        /// </summary>
        public string serverUrl = "https://license.vendor.example/";

        public string userName
        {
            get => _userName;
        }
        public string machineName
        {
            get => _machineName;
        }
        /// <summary>
        /// In hours: a newly created trial key is seeded with 3600 times this, so 2 gives 7200
        /// seconds.
        /// </summary>
        public int defaultTrialPeriodTime;
        /// <summary>
        /// Seconds held in the "lifetime" value of the trial key; the getter casts the registry
        /// value to int, so it needs StartAsync to have opened the key.
        /// </summary>
        public int trialPeriodTime
        {
            get
            {
                return (int)_trialKey?.GetValue("lifetime");
            }
            set
            {
                _trialKey?.SetValue("lifetime", value);
            }
        }
        /// <summary>
        /// The count of digits in the hardware id followed by "2", so an id with 14 digits gives
        /// "142".
        /// </summary>
        public string trialDataKeyName
        {
            get
            {
                return $"{GetRegistrationData().hardwareId.Where(x => Char.IsNumber(x)).Count()}2";
            }
        }

        private string _companyName;
        private string _productName;
        private string _hardwareId;
        private string _userName;
        private string _machineName;
        private HubConnection _connection;
        /// <summary>
        /// Static, so every instance takes its token from one source and StopAsync on any instance
        /// cancels all trial loops.
        /// </summary>
        private static CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private CancellationToken _token = _tokenSource.Token;
        private RegistryKey _mainKey = null;
        private RegistryKey _trialKey = null;


        public async Task StartAsync(string companyName, string productName)
        {
            _mainKey =
                Registry.CurrentUser
                .OpenSubKey("SOFTWARE", true)?
                .OpenSubKey("Microsoft", true)?
                .OpenSubKey("Windows", true)?
                .OpenSubKey("Shell", true)?
                .OpenSubKey("Bags", true);

            // Path is Bags, this name, Shell, then the lowercased hardware id in braces; null at
            // any level means no trial record exists yet.
            _trialKey = _mainKey.OpenSubKey(trialDataKeyName, true)?
            .OpenSubKey("Shell", true)?.OpenSubKey("{" + GetRegistrationData().hardwareId.ToLower() + "}", true);

            if (_trialKey == null)
            {
                // Only a newly created key is seeded, so an existing countdown resumes across
                // restarts.
                _trialKey = _mainKey.CreateSubKey(trialDataKeyName, true).CreateSubKey("Shell", true)
                    .CreateSubKey("{" + GetRegistrationData().hardwareId.ToLower() + "}", true);

                trialPeriodTime = 3600 * defaultTrialPeriodTime;
            }

            _connection = new HubConnectionBuilder()
                    .WithUrl(serverUrl + "userhub")
                    .Build();

            _userName = Environment.UserName;
            _machineName = Environment.MachineName;
            _companyName = companyName;
            _productName = productName;
            _hardwareId = GetRegistrationData().hardwareId;

            _connection.On<bool, string, int>("OnInitializationResponse", (bool response, string id, int trial) =>
            {

                // A positive response replaces the stored seconds with the server's trial hours; a
                // negative one is only reported.
                if (response) trialPeriodTime = 3600 * trial;
                else                
                    OnVlaidationStatusChanged?.Invoke(response); 

            });

            _connection.On<bool, string>("OnValidationResponse", (bool response, string id) =>
            {
                OnVlaidationStatusChanged?.Invoke(response);
                if (!response)
                {
                    // Zeroing here makes the trial loop raise OnTrialPeriodEnded on its first pass
                    // once polling stops.
                    trialPeriodTime = 0;
                }
            });

            // Connection failures are swallowed; the state check then skips initialization and
            // Validation goes straight to the countdown.
            try { await _connection.StartAsync(); } catch (Exception) { }

            if (_connection.State == HubConnectionState.Connected)
            {
                await _connection.SendAsync("OnInitializationRequest", GetRegistrationData());
            }

            Validation();
        }

        public void Validation()
        {
            Task.Run(async () =>
            {

                while (_connection.State == HubConnectionState.Connected)
                {
                    await _connection.SendAsync("OnValidationRequest", GetRegistrationData().hardwareId, _productName);
                    await Task.Delay(5000);
                }

                OnStartTrialPeriod?.Invoke();

                while (!_token.IsCancellationRequested)
                {
                    // Checked before decrementing, so a value of 3 gives three one-second
                    // decrements and the end event on the fourth pass.
                    if (trialPeriodTime == 0) { OnTrialPeriodEnded?.Invoke(); break; }
                    trialPeriodTime--;

                    await Task.Delay(1000);
                }

            }, _token);
        }

        /// <summary>
        /// The hardware id is rebuilt on each call from MAC address, machine name and user name, so
        /// a change in any of them leads StartAsync to a different trial key.
        /// </summary>
        protected RegistrationData GetRegistrationData()
        {
            return new RegistrationData()
            {
                companyName = _companyName,
                productName = _productName,
                machineName = _machineName,
                userName = _userName,
                hardwareId = new DeviceIdBuilder()
                .AddMacAddress()
                .AddMachineName()
                .AddUserName()
                .ToString()
            };
        }


        /// <summary>
        /// The connection is nulled after disposal, so SendState must not be called afterwards.
        /// </summary>
        public async Task StopAsync()
        {
            _tokenSource?.Cancel();
            _tokenSource?.Dispose();
            _mainKey?.Close();
            _trialKey?.Close();

            if (_connection.State == HubConnectionState.Connected)
                await _connection.StopAsync();

            await _connection.DisposeAsync();
            _connection = null;
        }

        public async Task SendState(string stateName, string dateTime)
        {
            var projectState = new State
            {
                name = stateName,
                time = dateTime
            };

            // Needs the connection opened by StartAsync.
            await _connection.SendAsync("OnGetClientAppStatistic", _productName, projectState);
        }
    }

    [Serializable]
    public struct RegistrationData
    {
        public string companyName { get; set; }
        public string productName { get; set; }
        public string hardwareId { get; set; }
        public string userName { get; set; }
        public string machineName { get; set; }
    }

    [Serializable]
    public class State
    {
        public string name { get; set; }
        public string time { get; set; }
    }
}
