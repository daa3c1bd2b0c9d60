using System;
using System.Globalization;
using Microsoft.Win32;

namespace Ixtelin.Daltevia.Common
{
    public class LocaleInfo
    {
        public int LcId { get; set; }
        public string Language { get; set; }

        /// <summary>
        /// The LCID of the system's user interface language.
        /// </summary>
        public static int DefaultLCID
        {
            get { return CultureInfo.InstalledUICulture.LCID; }
        }

        public static LocaleInfo DefaultValues()
        {
            return new LocaleInfo { LcId = DefaultLCID, Language = CultureInfo.InstalledUICulture.Name };
        }
    }

    public enum RegKeyLanguageStatus
    {
        OK,
        NotFound,
        Failed
    }

    /// <summary>
    /// The language values of the product's key, HKLM (32-bit view) SOFTWARE\Ixtelin\&lt;product&gt;.
    /// </summary>
    public class RegKeyLanguage
    {
        private readonly string _subKey;

        public RegKeyLanguageStatus Status { get; private set; }
        public int regItemUserLanguageEnabled { get; private set; }
        public int LCID { get; private set; }

        public RegKeyLanguage(string product)
        {
            _subKey = "SOFTWARE\\Ixtelin\\" + product;
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(_subKey))
                {
                    if (key == null)
                    {
                        Status = RegKeyLanguageStatus.NotFound;
                        return;
                    }
                    regItemUserLanguageEnabled = Convert.ToInt32(key.GetValue("UserLanguageEnabled", 0));
                    LCID = Convert.ToInt32(key.GetValue("LCID", 0));
                    Status = RegKeyLanguageStatus.OK;
                }
            }
            catch (Exception)
            {
                Status = RegKeyLanguageStatus.Failed;
            }
        }

        public void UpdateLCID(LocaleInfo locale)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(_subKey))
            {
                key.SetValue("LCID", locale.LcId, RegistryValueKind.DWord);
            }
            LCID = locale.LcId;
        }
    }

    public class CLocalization
    {
        private static readonly CLocalization _instance = new CLocalization();

        public static CLocalization getInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Read each time, so a language changed in the registry is picked up.
        /// </summary>
        public CultureInfo getCulture()
        {
            RegKeyLanguage regKeyLanguage = new RegKeyLanguage("Synapse");
            if (regKeyLanguage.Status == RegKeyLanguageStatus.OK && regKeyLanguage.LCID != 0)
            {
                try
                {
                    return new CultureInfo(regKeyLanguage.LCID);
                }
                catch (CultureNotFoundException)
                {
                    // Fall back to the system's language.
                }
            }
            return CultureInfo.InstalledUICulture;
        }
    }

    public class SystemInfo
    {
        public string Locale
        {
            get { return CultureInfo.CurrentCulture.Name; }
        }
    }
}
