/*
 * Plain data holders: LicenseData receives a decrypted license's JSON, LicenseType nests inside
 * it, and LicenseStatus carries the message and validity that LoadOrRenew reports.
 */
using System;

namespace OpenDentalPoyntPlugin
{
    public class LicenseData
    {
        public string organization;
        public string item;
        public string customer;
        public LicenseType licenseType;
        public string fingerprint;
        public bool active;
        public DateTime issued;
        public DateTime expires;

        public LicenseData()
        {
        }
    }

    public class LicenseStatus
    {
        public string status;
        public bool valid;

        public LicenseStatus()
        {
        }
    }

    public class LicenseType
    {
        public long flavor;
        public long duration;
        public string count;

        public LicenseType()
        {
        }
    }
}
