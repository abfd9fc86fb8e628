/*
 * Asks WMI for every network adapter configuration and returns the MacAddress of the first one, in
 * enumeration order, whose IPEnabled is true, or an empty string when none is enabled.
 */
using System.Management;

namespace BRIVONOR.HARDWARE
{
    public class hardwareSerials
    {
        public static string GetFirstMacAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();

            string MACAddress;
            foreach (ManagementObject mo in moc)
                if ((bool)mo["IPEnabled"])
                {
                    MACAddress = mo["MacAddress"].ToString();
                    return MACAddress;
                }
                else
                    mo.Dispose();

            return "";
        }
    }
}
