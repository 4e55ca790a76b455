using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary> An applet on a smart card. </summary>
    public interface IAppletInfo
    {
        int ID { get; }
    }

    /// <summary> The description of a smart card. </summary>
    public interface ISCardInfo
    {
        SCardFeatures CardFeatures { get; }
    }

    public class AppletInfo : IAppletInfo
    {
        public int ID { get; set; }
    }

    public class AppletDefinition
    {
        public List<IAppletInfo> Applets { get; set; } = new List<IAppletInfo>();
    }

    public class SCardFeatures
    {
        public AppletDefinition ActiveAppletDefinition { get; set; } = new AppletDefinition();
    }

    public class SCardInfo : ISCardInfo
    {
        public SCardFeatures CardFeatures { get; set; } = new SCardFeatures();
    }
}
