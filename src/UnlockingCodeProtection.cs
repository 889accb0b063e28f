/*
 * Decides at startup whether the product may run. It reads a stored product id, serial number and
 * unlocking code from one of two registry keys under the current user, recomputes the code from
 * that serial and the disk serial, and asks a web service whether the serial is active.
 * CheckForUnlockingCode drives the flow: it fills the checked_* properties, falls back from the
 * first key to the second, and on new installs shows a dialog to enter a code. It returns the
 * validated product id, or 0. The Read helpers share the private key field and only see data
 * between an OpenSystemRegistry call and a CloseSystemRegistry call, while each Store helper opens
 * and closes the key itself. Expiry and grace deadlines are kept as minute counts, which
 * MinutesUntilExpire and GenClockFromMinutes turn into remaining time.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

using log4net;

namespace LicenseValidator
{
    /// <summary>
    /// CheckIsActiveSN creates a WebBrowser control and pumps messages with Application.DoEvents,
    /// so any call that reaches it must run on a thread that can host Windows Forms controls.
    /// </summary>
    public class UnlockingCodeProtection
    {
        // Enter the key location where you want to store the information in registery editor.
        public string checked_keyLocation { get; set; }

        // Declare registry key
        private RegistryKey key;

        /// <summary>
        /// Set once by the constructor and used directly by most methods, so it must not be null.
        /// </summary>
        private ILog Log;

        /// <summary>
        /// Product id from the last registry read. It is -1 when the key or the PROD value is
        /// missing, 0 after a failed check or reset, 2 after a code is accepted in the dialog, and
        /// 4 or 6 for the products handled in the first key.
        /// </summary>
        public int checked_productId { get; set; }
        public string checked_serialNumber { get; set; }
        /// <summary>
        /// Decimal text of the disk serial number, or the value typed into the dialog once a code
        /// has been accepted there.
        /// </summary>
        public string checked_installationID { get; set; }
        public string checked_unlockingCode { get; set; }
        /// <summary>
        /// Written only by CheckIsActiveSN from the EXPIRE tag; Int32.MaxValue means no expiry.
        /// </summary>
        public long checked_expireMinutes { get; set; }
        public long checked_extendedMinutes { get; set; }

        // Declare constants to be used
        private string RegPyroKeyName = "Software\\ShowDirector\\PyroCreator4D";
        /// <summary>
        /// The key CheckForUnlockingCode reads first; the path above it is the fallback.
        /// </summary>
        private string RegSDKeyName = "Software\\ShowDirector\\ShowDirector8";
        private string RegUnlockCode = "UC";
        private string RegSerialNumber = "SERIAL";
        private string RegProdId = "PROD";
        /// <summary>
        /// These two values hold minute counts written as decimal strings: the expiry deadline and
        /// the grace deadline.
        /// </summary>
        private string RegExpireTime = "001";
        private string RegExtendedTime = "002";
        /// <summary>
        /// Sizes the array the generator fills from the serial's letters and digits; a GUID with
        /// its dashes removed gives exactly 32.
        /// </summary>
        private int RegSerialNumberLen = 32;

        public int SECURITY_EXPIRE_WARNING_MINUTES = 1440;  //24 hours
        public int SECURITY_OFFLINE_WARNING_MINUTES = 15;  // 15 minutes
        public int SECURITY_PRO_ACTIVECYCLE_CHECK_MINUTES = 60;
        public int SECURITY_CLOUD_ACTIVECYCLE_CHECK_MINUTES = 15;
        public long SECURITY_PRO_OFFLINE_DELAY_MINUTES = 20160;  //14 days (appears in Minutes)
        public long SECURITY_CLOUD_OFFLINE_DELAY_MINUTES = 20160;  //14 days (appears in Minutes)
        /// <summary>
        /// Length of the grace period that MinutesUntilExpire starts once the expiry deadline has
        /// passed.
        /// </summary>
        public long SECURITY_CLOUD_EXTENDED_GRACE_MINUTES = 1440;	//24 hours (appears in Minutes)
        
        /// <summary>
        /// Only resets the checked values; no registry or network access happens until a method is
        /// called.
        /// </summary>
        public UnlockingCodeProtection(ILog log)
        {
            Log = log;
            initCheckedValues();
        }

        private void initCheckedValues()
        {
            checked_keyLocation = "";
            checked_productId = 0;
            checked_serialNumber = "";
            checked_installationID = "";
            checked_unlockingCode = "";
            checked_expireMinutes = 0;  //in Minutes
            checked_extendedMinutes = 0;  //in Minutes
        }

        /// <summary>
        /// Formats minutes as a clock string. For example, 3000 minutes (2 days 2 hours) gives " 2d
        /// 2h  0m", and 1500 minutes (1 day 1 hour) gives " 25h  0m".
        /// </summary>
        public string GenClockFromMinutes(double minutes)
        {
            TimeSpan tsRemaining = TimeSpan.FromMinutes(minutes);
            int days = 0;
            int hours = 0;
            int mins = 0;
            // Only two or more whole days get a day field. A single day is folded into the hours,
            // so hour counts of up to 47 appear.
            if (tsRemaining.Days > 1)
            {
                days = tsRemaining.Days;
                hours = tsRemaining.Hours;
            }
            else
            {
                hours = (tsRemaining.Days * 24) + tsRemaining.Hours;
            }
            mins = tsRemaining.Minutes;
            string szClock = "";
            if (days > 0)
            {
                szClock = String.Format("{0,2}d {1,2}h {2,2}m", days, hours, mins);
            }
            else
            {
                szClock = String.Format("{0,3}h {1,2}m", hours, mins);
            }

            return szClock;
        }

        /// <summary>
        /// CreateSubKey opens the key under HKEY_CURRENT_USER, or creates it if it is missing, and
        /// replaces the shared key field that the Read helpers use.
        /// </summary>
        public void OpenSystemRegistry(string regValue)
        {
            key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regValue);
        }

        /// <summary>
        /// Stored as a string; ReadProdId parses it back.
        /// </summary>
        public void StoreProdId(int prodId)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegProdId, prodId.ToString());
            CloseSystemRegistry();
        }

        /// <summary>
        /// Needs the key to be opened first. Returns -1 if the key field is null or the value is
        /// absent.
        /// </summary>
        public int ReadProdId()
        {
            int ret = -1;
            if (key != null)
            {
                object obj = key.GetValue(RegProdId);
                if (obj != null)
                {
                    // If a value exists but isn't numeric, TryParse leaves ret at 0, not -1, which
                    // CheckForUnlockingCode then treats as a failure.
                    Int32.TryParse(obj.ToString(), out ret);
                }
            }
            return ret;
        }

        public void StoreUnlockingCode(string unlockingCode)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegUnlockCode, unlockingCode);
            CloseSystemRegistry();
        }

        /// <summary>
        /// Needs the key to be opened first; returns an empty string when the key field is null or
        /// the value is absent.
        /// </summary>
        public string ReadUnlockingCode()
        {
            string ret = "";
            if (key != null)
            {
                object obj = key.GetValue(RegUnlockCode);
                if (obj != null)
                {
                    ret = obj.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// Writing a new expiry also clears the grace deadline to "0", so MinutesUntilExpire will
        /// start a fresh grace period the next time the deadline passes.
        /// </summary>
        public void StoreExpireTime(Int64 time)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegExpireTime, time.ToString());
            key.SetValue(RegExtendedTime, "0");
            CloseSystemRegistry();
        }

        /// <summary>
        /// Returns 0 when the key field is null, the value is missing, or the value doesn't parse.
        /// </summary>
        public long ReadExpireTime()
        {
            string temp = "";
            Int64 ret = 0;
            if (key != null)
            {
                object obj = key.GetValue(RegExpireTime);
                if (obj != null)
                {
                    temp = obj.ToString();
                    Int64.TryParse(temp, out ret);
                }
            }
            return ret;
        }

        public void StoreExtendedGraceTime(Int64 time)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegExtendedTime, time.ToString());
            CloseSystemRegistry();
        }

        /// <summary>
        /// Returns 0 when there is no grace deadline yet, which MinutesUntilExpire reads as "grace
        /// not started".
        /// </summary>
        public long ReadExtendedGraceTime()
        {
            string temp = "";
            Int64 ret = 0;
            if (key != null)
            {
                object obj = key.GetValue(RegExtendedTime);
                if (obj != null)
                {
                    temp = obj.ToString();
                    Int64.TryParse(temp, out ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a positive count of minutes left before expiry; a negative count, whose size is
        /// the grace minutes left, once expiry has passed; or 0 once the grace has also run out.
        /// </summary>
        public long MinutesUntilExpire()
        {
            OpenSystemRegistry(checked_keyLocation);
            long expireTime = ReadExpireTime();
            long extendedGraceTime = ReadExtendedGraceTime();
            CloseSystemRegistry();
            long ret = expireTime;
            // Both stored deadlines are absolute values on the same minute scale as
            // Utilities.GetNowAsMinutes, so plain subtraction gives the remaining time.
            long nowMinutes = Utilities.GetNowAsMinutes();
            expireTime = expireTime - nowMinutes;
            if (expireTime <= 0)
            {
                // The first call after expiry starts the grace period and saves it. For example,
                // with now=1000 and expiry=900, the grace deadline becomes 2440 and the call
                // returns 1000-2440 = -1440.
                if (extendedGraceTime == 0)
                {
                    extendedGraceTime = nowMinutes + SECURITY_CLOUD_EXTENDED_GRACE_MINUTES;
                    StoreExtendedGraceTime(extendedGraceTime);
                }
                expireTime = nowMinutes - extendedGraceTime;
                // Positive results are folded to 0, so callers only see a negative number while
                // the grace period is still running.
                ret = (expireTime >= 0) ? 0 : expireTime;
            }
            else
            {
                ret = (expireTime < 0) ? 0 : expireTime;
            }
            return ret;
        }

        /// <summary>
        /// Closes the shared key; the Read helpers need a fresh OpenSystemRegistry call after this.
        /// </summary>
        public void CloseSystemRegistry()
        {
            key.Close();
        }

        public void StoreSerialNumber(string serialNumber)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegSerialNumber, serialNumber);
            CloseSystemRegistry();
        }

        public string ReadSerialNumber()
        {
            string ret = "";
            if (key != null)
            {
                object obj = key.GetValue(RegSerialNumber);
                if (obj != null)
                {
                    ret = obj.ToString();
                }
            }
            return ret;
        }

        /*
         * Generate a random GUID string
         */
        public string GenerateSerialNumber()
        {
            // The default GUID text is 36 characters with dashes; the generator strips the dashes
            // and so sees 32 hex characters.
            string serialNum = Guid.NewGuid().ToString();
            return serialNum;
        }

        /*
         * Given a Serial Number from the server and a InstallationID (CPUID, HDD SN, MAC, etc) generate a 32-char Unlocking Code
         */
        private string GenerateUnlockingCodeONLINE(string serialNumber, string installationID)
        {
            // With the dashes gone, a GUID serial fills the 32-slot array exactly. A serial with
            // more than 32 letters or digits would index past the array, and any other characters
            // are skipped.
            serialNumber = serialNumber.Replace("-", "");

            int[] listASCIIsum = new int[RegSerialNumberLen];
            // Sized to the full string, so any non-digit characters in the installation id leave
            // zero slots at the end.
            int[] listInstallationID = new int[installationID.Length];
            int count = 0;

            string encodedNum = "";
            string encrypValue = "";
            string encryptedValueFinish = "";

            // convert letters in serial number to ASCII number and add all letters's number, each 4 characters together
            for (int i = 0; i < serialNumber.Length; i++)
            {
                // Letters of either case map to their alphabet position and digits to their value
                // plus one. For example, 'A' and 'a' both give 1, 'f' gives 6, '0' gives 1 and '9'
                // gives 10.
                if (('A' <= serialNumber[i] && serialNumber[i] <= 'Z') || ('a' <= serialNumber[i] && serialNumber[i] <= 'z'))
                {
                    if ('A' <= serialNumber[i] && serialNumber[i] <= 'Z')
                    {
                        listASCIIsum[count] = serialNumber[i] - 'A' + 1;
                        count++;
                    }
                    else
                    {
                        listASCIIsum[count] = serialNumber[i] - 'a' + 1;
                        count++;
                    }
                }
                else if ('0' <= serialNumber[i] && serialNumber[i] <= '9')
                {
                    listASCIIsum[count] = serialNumber[i] - '0' + 1;
                    count++;
                }
            }

            count = 0;
            // Only digits of the installation id are used, each stored as its value plus one.
            for (int i = 0; i < installationID.Length; i++)
            {
                if ('0' <= installationID[i] && installationID[i] <= '9')
                {
                    listInstallationID[count] = installationID[i] - '0' + 1;
                    count++;
                }
            }

            string convertNum;
            // Runs for i = 0, 4, …, 24, which makes seven groups of four. The last four slots are
            // handled separately below.
            for (int i = 0; i < listASCIIsum.Length - 4; i = i + 4)
            {
                convertNum = "";
                // For example, slots 1, 2, 3 and 4 sum to 10, and 10 × 9 = 90 is padded to "090".
                // Each group gives three digits, 21 in all.
                int total_Num = (listASCIIsum[i] + listASCIIsum[i + 1] + listASCIIsum[i + 2] + listASCIIsum[i + 3]) * 9;
                if (total_Num.ToString().Length == 3)
                {
                    convertNum = total_Num.ToString();
                }
                else if (total_Num.ToString().Length == 2)
                {
                    convertNum = "0" + total_Num.ToString();
                }
                else if (total_Num.ToString().Length == 1)
                {
                    convertNum = "00" + total_Num.ToString();
                }
                encodedNum = encodedNum + convertNum;
            }

            // The final four slots are added in pairs, and each pair sum is padded to two digits.
            // This makes encodedNum 25 digits long.
            int a = listASCIIsum[listASCIIsum.Length - 4];
            int b = listASCIIsum[listASCIIsum.Length - 3];
            int c = listASCIIsum[listASCIIsum.Length - 2];
            int d = listASCIIsum[listASCIIsum.Length - 1];

            int convertNum1 = a + b;
            int convertNum2 = c + d;

            string mod1 = convertNum1.ToString();
            string mod2 = convertNum2.ToString();

            if (mod1.Length == 1)
            {
                mod1 = '0' + mod1;
            }

            encodedNum = encodedNum + mod1;

            if (mod2.Length == 1)
            {
                mod2 = '0' + mod2;
            }

            encodedNum = encodedNum + mod2;

            int installationIDsum = 0;
            int firstMultiply = 0;
            int lastMultiply = 0;
            int fullMultiply = 0;
            int halfFrontMultiply = 0;
            int halfBackMulitply = 0;
            
            string encodedSum = "";
            string encodedFirstMultiply = "";
            string encodedLastMultiply = "";
            string encodedHalfFrontMultiply = "";
            string encodedHalfBackMultiply = "";
            string encodedFullMultiply = "";

            for (int i = 0; i < listInstallationID.Length; i++)
            {
                installationIDsum = installationIDsum + listInstallationID[i];
            }

            // Needs at least two digits in the installation id. With fewer, the index reads below
            // would go out of range and throw.
            firstMultiply = listInstallationID[0] * 15;
            int lastIndex = listInstallationID.Length - 1;
            lastMultiply = listInstallationID[lastIndex] * 13;
            fullMultiply = firstMultiply + lastMultiply;
            // Combines the second, second-to-last and last digits and multiplies them by 17. With
            // 10 digits this stays within three digits (at most 30 × 17 = 510).
            halfFrontMultiply = (listInstallationID[1] + listInstallationID[lastIndex - 1] + listInstallationID[lastIndex]) * 17;

            // Sums the first (length / 2 - 1) slots. For a 10-digit id that is the first four.
            for (int i = 0; i < ((listInstallationID.Length / 2) - 1); i++)
            {
                halfBackMulitply = halfBackMulitply + listInstallationID[i];
            }

            // The sum is padded to two characters only when it has one or two digits. A
            // three-digit sum gets a leading zero and takes four characters.
            if (installationIDsum.ToString().Length == 2)
            {
                encodedSum = installationIDsum.ToString();
            }
            else
            {
                encodedSum = "0" + installationIDsum.ToString();
            }

            if (fullMultiply.ToString().Length == 3)
            {
                encodedFullMultiply = fullMultiply.ToString();
            }
            else if (fullMultiply.ToString().Length == 2)
            {
                encodedFullMultiply = "0" + fullMultiply.ToString();
            }
            else
            {
                encodedFullMultiply = "00" + fullMultiply.ToString();
            }

            if (halfFrontMultiply.ToString().Length == 3)
            {
                encodedHalfFrontMultiply = halfFrontMultiply.ToString();
            }
            else if (halfFrontMultiply.ToString().Length == 2)
            {
                encodedHalfFrontMultiply = "0" + halfFrontMultiply.ToString();
            }
            else
            {
                encodedHalfFrontMultiply = "00" + halfFrontMultiply.ToString();
            }

            if (halfBackMulitply.ToString().Length == 2)
            {
                encodedHalfBackMultiply = halfBackMulitply.ToString();
            }
            else
            {
                encodedHalfBackMultiply = "0" + halfBackMulitply.ToString();
            }

            // For a typical 10-digit id this is 2 + 3 + 3 + 2 = 10 digits. Its length sets how
            // much of encodedNum the next loop consumes.
            encrypValue = encodedSum + encodedFullMultiply + encodedHalfFrontMultiply + encodedHalfBackMultiply;

            // Each step takes two digits of encodedNum and then one digit of encrypValue. Ten
            // installation digits use encodedNum positions 0 to 19 and give 30 characters.
            for (int i = 0; i < encrypValue.Length; i++)
            {
                encryptedValueFinish = encryptedValueFinish + encodedNum[i * 2] + encodedNum[i * 2 + 1] + encrypValue[i];
            }

            // Appends the last five digits of encodedNum; with 10 installation digits this makes
            // 35 digits in all.
            string encryptLocked = encodedNum.Substring((encodedNum.Length) - 5, 5);
            encryptedValueFinish = encryptedValueFinish + encryptLocked;

            string suggestedUnlockCode = "";
            int b1 = 0;
            int c1 = 0;
            // In each block of four digits, the first two are kept and the last two become letters
            // 'A' + digit ('0' → 'A', '9' → 'J'). With 35 digits this covers eight blocks, or 32
            // characters.
            for (int i = 0; i < encryptedValueFinish.Length - 3; i = i + 4)
            {
                b1 = encryptedValueFinish[i + 2] - '0';
                c1 = encryptedValueFinish[i + 3] - '0';
                char conver_b1 = (char)(b1 + 65);
                char conver_c1 = (char)(c1 + 65);
                suggestedUnlockCode = suggestedUnlockCode + encryptedValueFinish[i] + encryptedValueFinish[i + 1] + conver_b1 + conver_c1;
            }

            // The three trailing digits the block loop did not cover are appended as they are, so
            // a 10-digit installation id yields a 35-character code.
            suggestedUnlockCode = suggestedUnlockCode + encryptedValueFinish.Substring((encryptedValueFinish.Length) - 3, 3);
            
            return suggestedUnlockCode;
        }

        /// <summary>
        /// Returns a new string with the characters at the two positions exchanged. Positions
        /// outside the string throw.
        /// </summary>
        private static string SwapCharacters(string value, int position1, int position2)
        {
            char[] characters;

            characters = value.ToCharArray();
            char temp = characters[position1];
            characters[position1] = characters[position2];
            characters[position2] = temp;
            return new string(characters);
        }

        /// <summary>
        /// The same serial and installation id always give the same code. This is how stored codes,
        /// dialog input and server instance codes are all verified.
        /// </summary>
        public string GenerateUnlockingCode(string serialNumber, string installationID)
        {
            return GenerateUnlockingCodeONLINE(serialNumber, installationID);
        }

        /// <summary>
        /// Reads the serial from whichever key checked_keyLocation names at that moment. The result
        /// depends on which registry path the caller selected last.
        /// </summary>
        private string GenerateUnlockingCode()
        {
            OpenSystemRegistry(checked_keyLocation);
            string serialNumber = ReadSerialNumber();
            CloseSystemRegistry();
            // The installation id is the disk serial number written in decimal.
            string installationID = VSDSupport.General.GetHDSerialNumber().ToString();
            string res = GenerateUnlockingCode(serialNumber, installationID);

            Log.InfoFormat("GenerateUnlockingCode : sn={0}, id={1}, code={2}", serialNumber, installationID, res);
            return res;
        }

        private string ReadCurrentCode()
        {
            OpenSystemRegistry(checked_keyLocation);
            string code = ReadUnlockingCode();
            CloseSystemRegistry();
            return code;
        }

        /// <summary>
        /// Each Store call below reopens and closes the key itself. The installation id goes only
        /// into the property, not the registry.
        /// </summary>
        private void StoreUnlockingParams(int prodId, string serialNumber, string installationID, string unlockingCode)
        {
            OpenSystemRegistry(checked_keyLocation);
            StoreProdId(prodId);
            StoreUnlockingCode(unlockingCode);
            StoreSerialNumber(serialNumber);
            // The expiry deadline is set to the current minute, and the grace deadline is reset to
            // 0.
            StoreExpireTime(Utilities.GetNowAsMinutes());
            CloseSystemRegistry();

            checked_productId = prodId;
            checked_serialNumber = serialNumber;
            checked_installationID = installationID;
        }

        /*
         * We are checking to see (besides if we are already currently activated) if we pass the PCFX validation
         */
        public int CheckForUnlockingCode()
        {
            // Returns the validated product id, or 0 after showing the user a message. The first
            // key is tried first, and the second key is read only when the first did not validate.
            Log.Info("Starting CheckForUnlockingCode:");
            checked_keyLocation = RegPyroKeyName;
            string generatedUnlockingCode = "";
            IsActiveStatCodes isActiveRet = IsActiveStatCodes.statAllGood;
            int prodIdFound = -1;
            int prodIdFound2 = -1;
            IsActiveStatCodes isActiveRetSaved = IsActiveStatCodes.statNotFound;
            IsActiveStatCodes isActiveRetSaved2 = IsActiveStatCodes.statNotFound;

            try
            {
                checked_keyLocation = RegSDKeyName;
                OpenSystemRegistry(checked_keyLocation);
                // ReadProdId gives -1 when no PROD value exists, which later marks a new install.
                prodIdFound = checked_productId = ReadProdId();
                checked_serialNumber = ReadSerialNumber();
                checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
                checked_unlockingCode = ReadUnlockingCode();
                CloseSystemRegistry();
                Log.InfoFormat("CheckForUnlockingCode: Checked SD Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);

                // Only products 4 and 6 are validated from this key; anything else drops through
                // to the second key.
                if (checked_productId == 6 || checked_productId == 4)
                {
                    Log.InfoFormat("CheckForUnlockingCode: productId is a VSD Online product");
                    prodIdFound = checked_productId;
                    generatedUnlockingCode = GenerateUnlockingCode();

                    if (generatedUnlockingCode.Equals(checked_unlockingCode))
                    {
                        Log.InfoFormat("CheckForUnlockingCode: code and generated code match");
                        // A communication failure keeps the product, so validation passes while
                        // offline. Any other non-good status zeroes the product and records the
                        // status for the final message.
                        isActiveRet = CheckIsActiveSN();
                        //Not an issue if comms failed since we are leaving the tools active in this case
                        if (isActiveRet != IsActiveStatCodes.statAllGood)
                        {
                            if (isActiveRet == IsActiveStatCodes.statCommFailed)
                            {
                                Log.Warn("CheckForUnlockingCode: got a statCommFailed");
                            }
                            else if (isActiveRet != IsActiveStatCodes.statAllGood)
                            {
                                Log.WarnFormat("CheckForUnlockingCode: got a stat of {0}", isActiveRet);
                                checked_productId = 0;
                                isActiveRetSaved = isActiveRet;
                            }
                        }
                    }
                    else
                    {
                        Log.Info("CheckForUnlockingCode: SD unlocking code not found/matched");
                        checked_productId = 0;  //Let's flag that we didn't validate and try the next way as well
                    }
                }
                else
                {
                    Log.Info("CheckForUnlockingCode: SD product not found");
                    checked_productId = 0;  //Let's flag that we didn't validate and try the next way as well
                }

                //For all other cases look deeper into the PCFX Registry.
                if (checked_productId == 0)  //we didn't find the unlocking code in the SD Registry above - so let's check this one
                {
                    // Everything is reloaded from the second key, which replaces the values read
                    // from the first.
                    checked_keyLocation = RegPyroKeyName;
                    OpenSystemRegistry(checked_keyLocation);
                    prodIdFound2 = checked_productId = ReadProdId();
                    checked_serialNumber = ReadSerialNumber();
                    checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
                    checked_unlockingCode = ReadUnlockingCode();
                    CloseSystemRegistry();
                    Log.InfoFormat("CheckForUnlockingCode: Checked PCFX Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);
                }

                // Recomputed for whichever key is now current. When the first key already
                // validated, this matches again and the online check below runs a second time.
                generatedUnlockingCode = GenerateUnlockingCode();      //based on the serail & install "we" compute

                if (!generatedUnlockingCode.Equals(checked_unlockingCode))
                {
                    //Code either doesn't exist or didn't match what we computed so let's be sure we check online with the offical unlocking code 
                    Log.InfoFormat("CheckForUnlockingCode: couldn't match up an unlocking code, calling AskUnlockingCode form...");
                    // isActiveRet only holds a non-default status if the first key's online check
                    // ran and failed.
                    switch (isActiveRet)
                    {
                        case IsActiveStatCodes.statAllGood:
                            //nothing to do "Successful" - don't want to trigger the "else" if that works below
                            break;
                        case IsActiveStatCodes.statCommFailed:
                            //Not an issue if comms failed since we are leaving the tools active in this case
                            break;
                        default:
                            string szErr = Utilities.GetIsActiveStatString(isActiveRet);
                            Log.WarnFormat("CheckForUnlockingCode: statCode has a problem: {0}", szErr);
                            MessageBox.Show(szErr);
                            break;
                    }

                    // -1 (no PROD value) and 2 (a product accepted through the dialog) are the
                    // only cases that get the entry dialog.
                    if (checked_productId == -1 || checked_productId == 2)    //only bring up the form if this is a new install
                    {
                        AskUnlockingCodeForm askUnlockingCode = new AskUnlockingCodeForm();
                        askUnlockingCode.prodId = checked_productId;
                        askUnlockingCode.serialNumber = checked_serialNumber;
                        askUnlockingCode.unlockingCode = checked_unlockingCode;

                        askUnlockingCode.instanceId = System.Guid.NewGuid().ToString();
                        uint installationId = VSDSupport.General.GetHDSerialNumber();
                        string code = GenerateUnlockingCode(askUnlockingCode.instanceId, installationId.ToString());
                        // The dialog is given the first 10 characters of a code built from a fresh
                        // instance GUID and the disk serial.
                        askUnlockingCode.instanceUC = code.Substring(0, 10);

                        DialogResult askRet = askUnlockingCode.ShowDialog();
                        if (askRet == DialogResult.OK)
                        {
                            //make sure the code is correct for this serial number + install id
                            string code2 = GenerateUnlockingCode(askUnlockingCode.textBox_SerialNumber.Text, askUnlockingCode.textBox_InstallationID.Text);
                            // The typed code must equal the code built from the typed serial and
                            // typed installation id; the disk serial is not compared here.
                            if (code2.Equals(askUnlockingCode.textBox_UnlockingCode.Text))
                            {
                                // Accepted entries are saved as product 2 and then fall through to
                                // the final success return without any online check.
                                checked_productId = 2;
                                StoreUnlockingParams(checked_productId, askUnlockingCode.textBox_SerialNumber.Text,
                                                     askUnlockingCode.textBox_InstallationID.Text,
                                                     askUnlockingCode.textBox_UnlockingCode.Text);
                            }
                            else
                            {
                                // bad unlocking code...
                                string szMsg = "This Serial Number and Unlocking Code appear to be incorrect.  If your Serial Number is for ";
                                szMsg += "Visual Show Director Online, please run Show Director and enter your new Serial Number there and Activate it. ";
                                szMsg += "Otherwise if this is a FXGen/PyroCreator Serial Number, please check that the number was typed in correctly ";
                                szMsg += "and try Activation again.  If you are still unable to Activate your product please contact us a support@licensing.example";
                                MessageBox.Show(szMsg, "Incorrect Unlocking Code");
                                // Clears all checked values so callers see no validated product
                                // after a rejected entry.
                                initCheckedValues();
                                return 0;
                            }
                        }
                        else
                        {
                            Log.Warn("CheckForUnlockingCode: PCFX Unlock Code Form returned Cancel.");
                            initCheckedValues();
                            return 0;
                        }
                    }
                    else if (checked_productId == 6 || checked_productId == 4)  //this is (an online Show Director product)
                    {
                        // Products 4 and 6 with a mismatched code are refused here without
                        // resetting the checked values.
                        Log.InfoFormat("CheckForUnlockingCode: Need to run ShowDirector to setup registry and activate.");
                        string szMsg = "This Serial Number and Unlocking Code appear to be incorrect.  Please run Show Director and enter your new Serial Number there and Activate it. ";
                        szMsg += "If you are still unable to Activate your product please contact us a support@licensing.example";
                        MessageBox.Show(szMsg, "Incorrect Unlocking Code");
                        return 0;
                    }
                }
                else  //We know productId, serialNumber, installationID and unlock code must be correct 
                {
                    // The stored code matched, so the online status decides. A communication
                    // failure again leaves the product valid.
                    isActiveRet = CheckIsActiveSN();
                    if (isActiveRet != IsActiveStatCodes.statAllGood)
                    {
                        if (isActiveRet == IsActiveStatCodes.statCommFailed)
                        {
                            //Not an issue.  Our checked_expireMinutes will have been set already
                            Log.Warn("CheckForUnlockingCode: PCFX CheckIsActiveSN returned statCommFailed");
                        }
                        else if (isActiveRet != IsActiveStatCodes.statAllGood)
                        {
                            checked_productId = 0; //will reset in caller
                            isActiveRetSaved2 = isActiveRet;
                            Log.WarnFormat("CheckForUnlockingCode: PCFX CheckIsActiveSN returned {0}", isActiveRet);
                        }
                    }
                }

                // Reached when a status check failed, or when the product id was 0 (for example,
                // from an unparsable PROD value).
                if (checked_productId == 0)  //failure all the way through!
                {
                    initCheckedValues();
                    // Prefers the second key's product and status when it was read, otherwise uses
                    // those from the first key.
                    int useProdId = (prodIdFound2 != -1) ? prodIdFound2 : prodIdFound;
                    IsActiveStatCodes useCodeSaved = (isActiveRetSaved2 != IsActiveStatCodes.statNotFound) ? isActiveRetSaved2 : isActiveRetSaved;
                    String szMessage = string.Format("Unable to validate this product to run.  Product: ({0})  Reason: {1}",
                                                 useProdId, Utilities.GetIsActiveStatString(useCodeSaved));
                    Log.WarnFormat("CheckForUnlockingCode: PCFX could not pass - reason: {0}", szMessage);
                    MessageBox.Show(szMessage);
                    return 0;
                }
            }
            catch
            {
                // Any exception during the whole check resets the values and counts as a failed
                // validation.
                initCheckedValues();
                Log.WarnFormat("Unable to validate this product to run.  Reason: Exception on Startup");
                MessageBox.Show("Unable to validate this product to run.  Reason: Exception on Startup");
                return 0;
            }

            Log.InfoFormat("CheckForUnlockingCode: returns {0}", checked_productId);
            return checked_productId;
        }

        /// <summary>
        /// Asks the licensing service about the current checked_* values. A missing or unreadable
        /// reply gives statCommFailed, which callers tolerate, and a reply whose instance code
        /// doesn't match gives statNotFound.
        /// </summary>
        public IsActiveStatCodes CheckIsActiveSN()
        {
            Log.Info("Starting CheckIsActiveSN:");
            string res;
            string URL;
            string sendMessage;

            // A fresh instance id per call; the reply must echo the code computed from it, so a
            // stored reply can't stand in for a current one.
            String newId = GenerateSerialNumber();

            URL = "http://www.licensing.example/showdirector/ivIsActive.asp";
            // Passing data as a POST doesn't work for some reason.  We need to make it a proper GET

            sendMessage = "prodId=" + checked_productId + "&" +
                          "serialNo=" + checked_serialNumber + "&" +
                          "installationId=" + checked_installationID + "&" +
                          "instanceId=" + newId + "\n";

            // The values are appended to the query string as they are, and the message ends with a
            // newline.
            URL = URL + "?" + sendMessage;
            Log.Info("CheckIsActiveSN: " + URL);

            int count = 0;
            WebBrowser webBrowser1 = new WebBrowser();
            webBrowser1.Navigate(new System.Uri(URL));

            try
            {
                // Polls at most 100 times with a 100 ms sleep, or about 10 seconds, pumping
                // messages so the control can load the page.
                while (count < 100 && String.IsNullOrEmpty(webBrowser1.DocumentText))
                {
                    ++count;
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
                res = webBrowser1.DocumentText;
            }
            catch (Exception exc)
            {
                Log.Warn("CheckIsActiveSN: webBrowser1 page load threw exception - returning statComFailed", exc);
                return IsActiveStatCodes.statCommFailed;
            }
            webBrowser1.Dispose();

            // An empty page after the polling limit is treated as a communication failure.
            if (String.IsNullOrEmpty(res))
            {
                Log.Warn("CheckIsActiveSN: webBrowser1 response returned NULL - returning statComFailed");
                return IsActiveStatCodes.statCommFailed;
            }

            // a result has been returned...
            if (res.Contains("ISFOUND:TRUE"))
            {
                // Each tag below is read from just after its name up to the next '<'. A tag at
                // position 0 or with an empty value is ignored.
                checked_extendedMinutes = 0;

                //The installation ID is the same one for FXGen and Pyro so they both can play 
                //allow passthru, but force a comparision on the instance code returned to the one expected
                string expectedInstanceCode = GenerateUnlockingCode(newId, checked_installationID);

                // The instance code is only compared when the tag is present; a reply without it
                // passes this step.
                int pos = res.IndexOf("INSTANCECODE:");
                if (pos > 0)
                {
                    pos += 13;
                    int dPos = res.IndexOf("<", pos);
                    if (dPos > pos)
                    {
                        var actInstanceCode = res.Substring(pos, dPos - pos);
                        if (expectedInstanceCode != actInstanceCode)
                        {
                            Log.Warn("CheckIsActiveSN: Call to GetWebResource returned bad INSTANCECODE - returning statComFailed");
                            return IsActiveStatCodes.statNotFound;
                        }
                    }
                }

                pos = res.IndexOf("EXPIRE:");
                if (pos > 0)
                {
                    pos += 7;
                    int dPos = res.IndexOf("<", pos);
                    if (dPos > pos)
                    {
                        string expire = res.Substring(pos, dPos - pos);
                        // "0" means no expiry and is stored as Int32.MaxValue. Other values that
                        // are negative or don't parse become 0.
                        if (expire == "0")
                        {
                            checked_expireMinutes = Int32.MaxValue;  //Needs to be category 'None'
                            Log.InfoFormat("CheckIsActiveSN: Call to GetWebResource returned ExpireMintues of 0 ('None') so we continue forever...");
                        }
                        else
                        {
                            Int64 iExpireMinutes = 0;
                            Int64.TryParse(expire, out iExpireMinutes);
                            checked_expireMinutes = (iExpireMinutes > 0) ? iExpireMinutes : 0;
                            Log.InfoFormat("CheckIsActiveSN: Call to GetWebResource returned ExpireMintues of {0}", checked_expireMinutes);
                        }
                    }
                }

                // An override... even when 'TRUE's', the status may be an issue...
                IsActiveStatCodes isActiveRetCode = IsActiveStatCodes.statCommFailed;

                // Only the single character after "STATUS:" is read, so "STATUS:3" gives status 3
                // and a non-digit gives enum value 0. Without the tag the result is
                // statCommFailed.
                pos = res.IndexOf("STATUS:");
                if (pos > 0)
                {
                    pos += 7;
                    var statval = res.Substring(pos, 1);
                    int sv = 0;
                    Int32.TryParse(statval, out sv);
                    isActiveRetCode = (IsActiveStatCodes)sv;
                }
                Log.InfoFormat("CheckIsActiveSN: returning status of {0}", isActiveRetCode);
                return isActiveRetCode;
            }

            // A reply without "ISFOUND:TRUE" is reported the same way as a network failure.
            Log.Warn("CheckIsActiveSN: Call to GetWebResource didn't find a valid result - returning statComFailed");
            return IsActiveStatCodes.statCommFailed;
        }

        /// <summary>
        /// Returns the response body, or null when the server gives no positive Content-Length or
        /// any exception occurs.
        /// </summary>
        private byte[] GetWebResource(string URL, bool usePOST, string postMessage)
        {
            try
            {
                // The body is encoded with Windows code page 1252; for a GET it is built but not
                // sent.
                byte[] bodyMessage = Encoding.GetEncoding(1252).GetBytes(postMessage);

                // Create a request using a URL that can receive a post. 
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                // Timeout is in milliseconds, so 10 seconds.
                request.Timeout = 10 * 1000;    //10 seconds
                request.ClientCertificates = new X509CertificateCollection();

                //for a GET this doesn't useifully append anything, so we'll pass the params in the URL itself
                if (usePOST)
                {
                    // Set the Method property of the request to POST.
                    request.Method = "POST";

                    // Set the ContentType property of the WebRequest.
                    request.ContentLength = bodyMessage.Length;
                    request.ContentType = "application/x-www-form-urlencoded";

                    // Get the request stream.
                    Stream postStream = request.GetRequestStream();

                    // Write the data to the request stream.
                    postStream.Write(bodyMessage, 0, bodyMessage.Length);
                    postStream.Close();
                }
                else
                {
                    // Set the Method property of the request to GET.
                    request.Method = "GET";

                    // Set the ContentLength property of the WebRequest.
                    request.ContentLength = 0;
                }


                // Get the response.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Get the stream containing all content returned by the requested server.
                Stream dataStream = response.GetResponseStream();

                // Get the length of the body
                if (response.ContentLength > 0)
                {
                    // The buffer is sized from the Content-Length header and filled with a single
                    // Read call.
                    byte[] buf = new byte[response.ContentLength];
                    dataStream.Read(buf, 0, buf.Length);
                    dataStream.Close();

                    return buf;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception exc)
            {
                Log.Warn("GetWebResource threw quiet exception:", exc);
                return null;
            }
        }

        /// <summary>
        /// Runs the same check as CheckForSDControlUnlockingCode; only the log line differs.
        /// </summary>
        public int CheckForToolsUnlockingCode()
        {
            Log.Info("Starting CheckForToolsUnlockingCode:");
            return CheckForUnlockingCode();
        }

        /// <summary>
        /// Runs the same check as CheckForToolsUnlockingCode; only the log line differs.
        /// </summary>
        public int CheckForSDControlUnlockingCode()
        {
            Log.Info("Starting CheckForSDControlUnlockingCode:");
            return CheckForUnlockingCode();
        }
    }


}
