/*
 * Holds device information for binding through a single shared instance that is filled in
 * asynchronously. GetDeviceInfo starts loading once: an HTTP download of device info XML from the
 * server is parsed and copied onto the shared instance. A SystemApi query for the device class
 * then follows and sets ReadOnlyFileSystem. Initialized turns true last, so listeners see values
 * arrive through PropertyChanged. Separate instances can also be built directly from values or
 * from a DeviceInfo.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Xml.Serialization;

using NationalInstruments.SystemApi;

namespace NationalInstruments.WIFCore.ViewModels
{
    public class DeviceInfoViewModel : INotifyPropertyChanged
    {
        private const AttributeTagID HoldSubtablesFilterTag = (AttributeTagID)0x01038000;
        private const AttributeTagID ObjectTypeFilterTag = (AttributeTagID)0x0103A000;
        private const AttributeTagID DeviceClassTag = (AttributeTagID)0x0103C000;

        string _hostname;
        string _comment;
        string _model;
        string _deviceClass;
        string _serialNumber;
        string _deviceCode;
        string _systemState;
        string _lvVersion;
        string _ipAddress;
        bool _isDesktop;
        bool _isDevice;
        bool _initCalled;
        /// <summary>
        /// Defaults to true and keeps that value unless the SystemApi query result changes it.
        /// </summary>
        bool _readOnlyFileSystem = true;
        bool _initialized;
        
        /// <summary>
        /// Created eagerly but empty; its properties change later, from the download and query
        /// completion handlers.
        /// </summary>
        private static DeviceInfoViewModel DeviceInformation = new DeviceInfoViewModel();
        private static object SyncObj = new object();
 
        private static void Initialize()
        {
            WebClient downloadClient = new WebClient();
            downloadClient.DownloadStringCompleted += DeviceInfoDownloadStringCompleted;

            // Built from the HTTP scheme, the server address and the service and method names,
            // joined by slashes.
            string infoUrl = App.HttpScheme + App.ServerIP + "/" + 
                NationalInstruments.WIFCore.Constants.ServiceNames.WifCoreServiceName 
                + "/" + NationalInstruments.WIFCore.Constants.ServiceNames.DeviceInfoMethodName;

            downloadClient.DownloadStringAsync(new Uri(infoUrl));
            // Set after the download has started; with the lock in GetDeviceInfo, concurrent first
            // callers start only one download.
            DeviceInformation._initCalled = true;
        }

        /// <summary>
        /// Double-checked lock: the outer test skips locking once loading has begun, and the inner
        /// test stops a second thread that waited on the lock from starting another download.
        /// </summary>
        public static DeviceInfoViewModel GetDeviceInfo()
        {
            if(!DeviceInformation._initCalled)
            {
                lock(SyncObj)
                {
                    if(!DeviceInformation._initCalled)
                    {
                        Initialize();
                    }
                }
            }
            
            return DeviceInformation;
        }

        private static void GetDeviceSysApiInfo()
        {
            mxSysFramework systemApi = new mxSysFramework();
            
            SysPropertyBag filterBag = systemApi.CreateFilterBag();

            filterBag.SetProperty(HoldSubtablesFilterTag, true);
            filterBag.SetProperty(ObjectTypeFilterTag, 
                                  (uint)NationalInstruments.SystemApi.SysObjectType.SysObjectTypeNode);

            // SystemApi is addressed by the server address without its port, unlike the HTTP URL,
            // which uses ServerIP.
            string appUrl = "//" + App.ServerIPNoPort;

            // Asynchronous; results arrive in GetDeviceSysApiInfoCompleted, and the null is passed
            // back there as userData.
            systemApi.SearchForItemsAndPropertiesFiltered(appUrl, 
                                                          FilterMode.GetAllTopLevelObjectsAndProperties, 
                                                          filterBag, 
                                                          GetDeviceSysApiInfoCompleted, 
                                                          null);
        }

        private static void GetDeviceSysApiInfoCompleted(System.Collections.Generic.List<SysPropertyBag> bags, 
                                                        mxSysErrorCode returnCode, 
                                                        Object userData)
        {
            if (returnCode == mxSysErrorCode.Success)
            {
                // Only a single returned bag carrying the device class tag updates anything; any
                // other successful result leaves ReadOnlyFileSystem at its prior value, true by
                // default.
                if (bags.Count == 1 && bags[0].HasProperty(DeviceClassTag))
                {
                    string deviceClass = bags[0].GetProperty<string>(DeviceClassTag);
                    // Case-sensitive substring test: a class string containing "DAQmx" gives true,
                    // any other gives false.
                    DeviceInformation.ReadOnlyFileSystem = deviceClass.Contains("DAQmx");
                    // Overwrites the DeviceClass that the HTTP download set, when the query
                    // supplies one.
                    DeviceInformation.DeviceClass = deviceClass;
                }
            }
            else
            {
                // A failed query marks the file system writable.
                DeviceInformation.ReadOnlyFileSystem = false;
            }
            
            // Set after both branches, so Initialized signals that loading has finished, not that
            // it succeeded.
            DeviceInformation.Initialized = true;
        }

        private static void DeviceInfoDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            //Ensure that no error has occurred and handle it gracefully otherwise.
            if (e.Error == null /*Successfully downloaded*/)
            {
                //Deserialize and Pass it onto the device model.
                XmlSerializer serializer = new XmlSerializer(typeof(DeviceInfo));

                // The XML response body is parsed into a DeviceInfo; each setter below raises
                // PropertyChanged only when its value changes.
                DeviceInfo deviceInfo = serializer.Deserialize(new StringReader(e.Result)) as DeviceInfo;

                DeviceInformation.Comment = deviceInfo.Comment;
                DeviceInformation.DeviceClass = deviceInfo.DeviceClass;
                DeviceInformation.DeviceCode = deviceInfo.DeviceCode;
                DeviceInformation.Hostname = deviceInfo.Hostname;
                DeviceInformation.IPAddress = deviceInfo.IPAddress;
                // Desktop when the device code is null, empty or "0"; for example "0" gives
                // IsDesktop true and IsDevice false, and "12" gives IsDesktop false and IsDevice
                // true.
                DeviceInformation.IsDesktop = String.IsNullOrEmpty(deviceInfo.DeviceCode) || deviceInfo.DeviceCode == "0";
                DeviceInformation.IsDevice = !DeviceInformation.IsDesktop;
                DeviceInformation.LVVersion = deviceInfo.LVVersion;
                DeviceInformation.Model = deviceInfo.Model;
                DeviceInformation.SerialNumber = deviceInfo.SerialNumber;
                DeviceInformation.SystemState = deviceInfo.SystemState;
            }

            // Runs after both the success and the error branch, so a failed download still leads
            // to the SystemApi query and to Initialized.
            GetDeviceSysApiInfo();
        }

        public DeviceInfoViewModel()
        {
        }
        
        /// <summary>
        /// Builds a standalone instance, not the shared one; Hostname and Comment go straight to
        /// their fields, and LVVersion and IPAddress stay null.
        /// </summary>
        public DeviceInfoViewModel(string hostname,
                                   string comment,
                                   string model,
                                   string deviceClass,
                                   string serialNumber,
                                   string deviceCode,
                                   string systemState)
        {
            _hostname = hostname;
            _comment = comment;
            Model = model;
            DeviceClass = deviceClass;
            SerialNumber = serialNumber;
            DeviceCode = deviceCode;
            SystemState = systemState;
            IsDesktop = String.IsNullOrEmpty(DeviceCode) || DeviceCode == "0";
            IsDevice = !IsDesktop;
        }

        /// <summary>
        /// Copies every DeviceInfo field, including LVVersion and IPAddress, and derives IsDesktop
        /// and IsDevice with the same device code rule.
        /// </summary>
        public DeviceInfoViewModel(DeviceInfo model)
        {
            _hostname = model.Hostname;
            _comment = model.Comment;
            Model = model.Model;
            DeviceClass = model.DeviceClass;
            SerialNumber = model.SerialNumber;
            DeviceCode = model.DeviceCode;
            SystemState = model.SystemState;
            LVVersion = model.LVVersion;
            IPAddress = model.IPAddress;
            IsDesktop = String.IsNullOrEmpty(DeviceCode) || DeviceCode == "0";
            IsDevice = !IsDesktop;
        }

        public string Hostname
        {
            get { return _hostname; }
            set
            {
                if (value != _hostname)
                {
                    _hostname = value;
                    OnPropertyChanged("Hostname");
                }
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                if (value != _comment)
                {
                    _comment = value;
                    OnPropertyChanged("Comment");
                }
            }
        }

        public string Model
        {
            get { return _model; }
            private set
            {
                if (value != _model)
                {
                    _model = value;
                    OnPropertyChanged("Model");
                }
            }
        }

        public string DeviceClass
        {
            get { return _deviceClass; }
            private set
            {
                if (value != _deviceClass)
                {
                    _deviceClass = value;
                    OnPropertyChanged("DeviceClass");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public bool ReadOnlyFileSystem
        {
            get { return _readOnlyFileSystem; }
            private set
            {
                _readOnlyFileSystem = value;
                OnPropertyChanged("ReadOnlyFileSystem");
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            private set
            {
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    OnPropertyChanged("SerialNumber");
                }
            }
        }

        public string DeviceCode
        {
            get { return _deviceCode; }
            private set
            {
                if (value != _deviceCode)
                {
                    _deviceCode = value;
                    OnPropertyChanged("DeviceCode");
                }
            }
        }

        public string SystemState
        {
            get { return _systemState; }
            private set
            {
                if (value != _systemState)
                {
                    _systemState = value;
                    OnPropertyChanged("SystemState");
                }
            }
        }

        public string LVVersion
        {
            get { return _lvVersion; }
            set
            {
                if (value != _lvVersion)
                {
                    _lvVersion = value;
                    OnPropertyChanged("LVVersion");
                }
            }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set
            {
                if (value != _ipAddress)
                {
                    _ipAddress = value;
                    OnPropertyChanged("IPAddress");
                }
            }
        }

        public bool IsDesktop
        {
            get { return _isDesktop; }
            set
            {
                if (value != _isDesktop)
                {
                    _isDesktop = value;
                    OnPropertyChanged("IsDesktop");
                }
            }
        }

        public bool IsDevice
        {
            get { return _isDevice; }
            set
            {
                if (value != _isDevice)
                {
                    _isDevice = value;
                    OnPropertyChanged("IsDevice");
                }
            }
        }

        /// <summary>
        /// Only the SystemApi completion handler sets this; it stays false until the query has
        /// returned.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return _initialized;
            }
            private set
            {
                if (value != _initialized)
                {
                    _initialized = value;
                    OnPropertyChanged("Initialized");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the name as given, which must match the property name for
        /// bindings to update; it does nothing when there are no subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
