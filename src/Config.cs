/*
 * Exposes named settings from the application configuration as static read-only properties for the
 * rest of the program. Each getter does a fresh lookup on every access, and nothing is cached in
 * this class. An app setting returns null when its key is absent. The two connection-string
 * properties call ToString on the lookup result, so they throw NullReferenceException when their
 * entry is missing.
 */
using System.Web;
using System.Configuration;


namespace TordaDor
{
    public static class Config
    {
        /// <summary>
        /// ToString on the found entry yields its connection string text. If no CMSConnectionString
        /// entry exists, the lookup returns null and the ToString call throws.
        /// </summary>
        public static string CMSConnectionString
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["CMSConnectionString"].ToString();
            }
        }

        public static string OracleRestUrl
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleRestUrl"];
            }
        }

        public static string OracleCRMUserName
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleCRMUserName"];
            }
        }

        public static string OracleCRMPassword
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleCRMPassword"];
            }
        }

        /// <summary>
        /// The task and recipient keys from here on are split by business line. Each is read on its
        /// own, and a missing key yields null rather than an error, so callers must handle null.
        /// </summary>
        public static string OracleTaskIndustrialRSM
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleTaskIndustrialRSM"];
            }
        }

        public static string OracleTaskIndustrialAssignedTo
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleTaskIndustrialAssignedTo"];
            }
        }

        public static string OracleTaskAssignedTo
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleTaskAssignedTo"];
            }
        }

        public static string OracleErrorEmailSubject
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleErrorEmailSubject"];
            }
        }

        public static string OracleErrorEmailFrom
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleErrorEmailFrom"];
            }
        }

        public static string OracleErrorEmailTo
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleErrorEmailTo"];
            }
        }

        /// <summary>
        /// These two return whatever text is stored under their keys; nothing here parses or checks
        /// the values.
        /// </summary>
        public static string Commercial
        {
            get
            {
                return ConfigurationManager.AppSettings["Commercial"];
            }
        }

        public static string Industrial
        {
            get
            {
                return ConfigurationManager.AppSettings["Industrial"];
            }
        }

        public static string OracleCommercialRecipientEmail
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleCommercialRecipientEmail"];
            }
        }

        public static string OracleSenderEmail
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleSenderEmail"];
            }
        }

        public static string OracleDeveloperEmail
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleDeveloperEmail"];
            }
        }

        public static string OracleIndustrialRecipientEmail
        {
            get
            {
                return ConfigurationManager.AppSettings["OracleIndustrialRecipientEmail"];
            }
        }

        public static string CommercialEmailSubject
        {
            get
            {
                return ConfigurationManager.AppSettings["CommercialEmailSubject"];
            }
        }

        public static string IndustrialEmailSubject
        {
            get
            {
                return ConfigurationManager.AppSettings["IndustrialEmailSubject"];
            }
        }

        /// <summary>
        /// Uses the same lookup pattern as CMSConnectionString, keyed by CPORTConnectionString, and
        /// likewise throws when that entry is missing.
        /// </summary>
        public static string CPortConnectionString
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["CPORTConnectionString"].ToString();
            }
        }

    }
}
