/*
 * Plain data carriers: DeployInfo feeds Deploy.xml, PackageInfo feeds PackageInfo.xml and the
 * ultimate package's file name.
 */
namespace Selnovia.OTA.PackagerDaemon
{
    public struct DeployInfo
    {
        public string deployFilePath;
        public string deloyNotifyType;
    };

    public struct PackageInfo
    {
        public string packageType;
        public string version;
        public string os;
        public string arch;
        public string password;
    }
}
