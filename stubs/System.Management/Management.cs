// Substituto do System.Management (WMI do Windows), ausente no Linux: apenas os membros que
// src/HARDWARE/hardwareSerials.cs e src/LICENCA/LicencaUtils.cs chamam, com os dados reais da
// máquina lidos de /sys/class/net (Win32_NetworkAdapterConfiguration) e de /sys/block
// (Win32_DiskDrive e Win32_PhysicalMedia).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> propriedades;

        internal ManagementObject(Dictionary<string, object> valores)
        {
            propriedades = valores;
        }

        public object this[string propertyName]
        {
            // A name the object lacks gives null here; System.Management throws a
            // ManagementException for a property that the class does not have.
            get { return propriedades.TryGetValue(propertyName, out object v) ? v : null; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objetos;

        internal ManagementObjectCollection(List<ManagementObject> lista)
        {
            objetos = lista;
        }

        public IEnumerator GetEnumerator()
        {
            return objetos.GetEnumerator();
        }
    }

    public class ManagementClass
    {
        private readonly string caminho;

        public ManagementClass(string path)
        {
            caminho = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return Wmi.Consulta(caminho);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string consulta;

        public ManagementObjectSearcher(string queryString)
        {
            consulta = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // "SELECT * FROM Classe": a classe é a última palavra da consulta
            string[] palavras = consulta.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the last word of the query is taken as the class, so a column list or a WHERE
            // clause is ignored, while WMI applies them; a query that ends in a condition reaches
            // Consulta with that word and throws.
            return Wmi.Consulta(palavras[palavras.Length - 1]);
        }
    }

    internal static class Wmi
    {
        internal static ManagementObjectCollection Consulta(string classe)
        {
            switch (classe)
            {
                case "Win32_NetworkAdapterConfiguration":
                    return new ManagementObjectCollection(Adaptadores());
                case "Win32_DiskDrive":
                    return new ManagementObjectCollection(Discos(false));
                case "Win32_PhysicalMedia":
                    return new ManagementObjectCollection(Discos(true));
                default:
                    // Any other class throws NotSupportedException, while WMI answers for every
                    // class it defines.
                    throw new NotSupportedException("Classe WMI nao suportada: " + classe);
            }
        }

        private static string Le(string arquivo)
        {
            return File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim() : null;
        }

        private static List<ManagementObject> Adaptadores()
        {
            List<ManagementObject> lista = new List<ManagementObject>();
            if (!Directory.Exists("/sys/class/net"))
                return lista;
            foreach (string dir in Directory.GetDirectories("/sys/class/net").OrderBy(d => d, StringComparer.Ordinal))
            {
                string mac = Le(Path.Combine(dir, "address"));
                if (Path.GetFileName(dir) == "lo" || string.IsNullOrEmpty(mac) || mac == "00:00:00:00:00:00")
                    continue;
                Dictionary<string, object> v = new Dictionary<string, object>();
                // habilitado para IP: a interface está ativa (IFF_UP), com ou sem cabo
                v["IPEnabled"] = (Convert.ToInt32(Le(Path.Combine(dir, "flags")), 16) & 1) != 0;
                v["MacAddress"] = mac.ToUpperInvariant();
                lista.Add(new ManagementObject(v));
            }
            return lista;
        }

        private static List<ManagementObject> Discos(bool midiaFisica)
        {
            List<ManagementObject> lista = new List<ManagementObject>();
            if (!Directory.Exists("/sys/block"))
                return lista;
            foreach (string dir in Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal))
            {
                // discos virtuais (loop, ram, zram) não são drives físicos
                string real = Path.GetFullPath(new DirectoryInfo(dir).ResolveLinkTarget(true)?.FullName ?? dir);
                if (real.Contains("/devices/virtual/"))
                    continue;
                Dictionary<string, object> v = new Dictionary<string, object>();
                if (midiaFisica)
                {
                    string serial = Le(Path.Combine(dir, "serial")) ?? Le(Path.Combine(dir, "device/serial"));
                    v["SerialNumber"] = string.IsNullOrEmpty(serial) ? null : serial;
                }
                else
                {
                    v["Model"] = Le(Path.Combine(dir, "device/model")) ?? Path.GetFileName(dir);
                    v["InterfaceType"] = real.Contains("/usb") ? "USB" : (real.Contains("/ata") ? "IDE" : "SCSI");
                }
                lista.Add(new ManagementObject(v));
            }
            return lista;
        }
    }
}
