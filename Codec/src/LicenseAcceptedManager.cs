/*
 * Keeps a per-user setting, InitializeList, holding a list of flags; the getter stores an empty
 * list the first time it is read, so callers can add to it without checking for null.
 */
using System.Collections.Generic;
using System.Configuration;

namespace MT4Master
{
    //ustawienia uzytkownika: wpis w InitializeList, gdy warunki licencji zaakceptowane
    class LicenseAcceptedManager : ApplicationSettingsBase
    {
        [UserScopedSetting]
        public List<bool> InitializeList
        {
            get
            {
                if (this["InitializeList"] == null)
                {
                    this["InitializeList"] = new List<bool>();
                }
                return (List<bool>)this["InitializeList"];
            }
        }
    }
}
