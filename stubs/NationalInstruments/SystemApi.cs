// Stand-in for the maker's system configuration API (NationalInstruments.SystemApi). It asks the
// device stand-in for the objects of the system at "//host" and hands back their properties.
// The port is the SYSTEMAPI_PORT setting, by default the page's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace NationalInstruments.SystemApi
{
    public enum AttributeTagID
    {
    }

    public enum FilterMode
    {
        GetAllTopLevelObjectsAndProperties
    }

    public enum mxSysErrorCode
    {
        Success = 0,
        ConnectionFailed = -2147220992
    }

    public enum SysObjectType
    {
        SysObjectTypeNode = 1
    }

    public class SysPropertyBag
    {
        internal readonly Dictionary<AttributeTagID, object> Properties = new Dictionary<AttributeTagID, object>();

        public void SetProperty(AttributeTagID tag, object value)
        {
            Properties[tag] = value;
        }

        public bool HasProperty(AttributeTagID tag)
        {
            return Properties.ContainsKey(tag);
        }

        public T GetProperty<T>(AttributeTagID tag)
        {
            return (T)Convert.ChangeType(Properties[tag], typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public delegate void SearchCompletedCallback(List<SysPropertyBag> results, mxSysErrorCode returnCode, object userData);

    public class mxSysFramework
    {
        private static readonly HttpClient Client = new HttpClient();

        public SysPropertyBag CreateFilterBag()
        {
            return new SysPropertyBag();
        }

        /// <summary>
        /// Each object that the device reports is a bag of "tag=value" lines; objects are kept
        /// when every filter tag that they carry has the filter's value. The callback runs on the
        /// caller's synchronization context.
        /// </summary>
        public void SearchForItemsAndPropertiesFiltered(string target, FilterMode mode, SysPropertyBag filter, SearchCompletedCallback callback, object userData)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            string port = Environment.GetEnvironmentVariable("SYSTEMAPI_PORT") ?? Application.Current.Host.Source.Port.ToString(CultureInfo.InvariantCulture);
            var uri = new Uri("http://" + target.TrimStart('/') + ":" + port + "/sysapi/objects");
            Task.Run(async () =>
            {
                var bags = new List<SysPropertyBag>();
                mxSysErrorCode code = mxSysErrorCode.Success;
                try
                {
                    string text = await Client.GetStringAsync(uri);
                    foreach (string block in text.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var bag = new SysPropertyBag();
                        foreach (string[] pair in block.Split('\n').Where(l => l.Contains('=')).Select(l => l.Split(new[] { '=' }, 2)))
                        {
                            bag.SetProperty((AttributeTagID)Convert.ToInt32(pair[0].Trim(), 16), pair[1].Trim());
                        }
                        if (filter.Properties.All(f => !bag.HasProperty(f.Key) || Convert.ToString(bag.Properties[f.Key], CultureInfo.InvariantCulture) == Convert.ToString(f.Value, CultureInfo.InvariantCulture)))
                        {
                            bags.Add(bag);
                        }
                    }
                }
                catch (Exception)
                {
                    code = mxSysErrorCode.ConnectionFailed;
                }
                context.Post(_ => callback(bags, code, userData), null);
            });
        }
    }
}
