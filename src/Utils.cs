/*
 * Shares the key names and passwords spliced into the migration T-SQL; the two key names equal the
 * BDSIAG_SKEY and BDSIAG_ASKEY literals in OPEN_KEY and CLOSE_KEY.
 */
using System;

namespace MigracionEncryptedBDSIAG
{
    public static class  Utils
     {
        public const String gsNombreLlaveSimetrica = "BDSIAG_SKEY";
        public const String gsNombreLlaveAsimetrica = "BDSIAG_ASKEY";
        public const String gsPasswordEncriptacion = "<ENCRYPTION_KEY_PASSWORD>";
        public const String gsOldPassword_BDSIAG_2005 = "<OLD_SA_PASSWORD>";
        public const String gsTempPassword_BDSIAG_2005 = "<TEMP_SA_PASSWORD>";
        public const String gsNewPassword_BDSIAG_2008R2 = "<NEW_SA_PASSWORD>";
    }
}
