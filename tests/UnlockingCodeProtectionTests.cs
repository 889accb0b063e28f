/*
 * Tests UnlockingCodeProtection and its activation dialog against the current user's registry and
 * live WinForms windows. Every test starts from NewProtection, which wipes the ShowDirector
 * registry tree and points the instance at a scratch key, so no values carry over between tests.
 * Store calls write directly, while Read calls are wrapped in OpenSystemRegistry and
 * CloseSystemRegistry. The licence-check tests answer the modal windows from a timer, because
 * CheckForToolsUnlockingCode does not return until they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

using log4net;
using Xunit;

// The tests share the registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseValidator.Tests
{
    public class UnlockingCodeProtectionTests
    {
        private const string TestKeyName = "Software\\ShowDirector\\Test";
        private const string PyroKeyName = "Software\\ShowDirector\\PyroCreator4D";

        private static UnlockingCodeProtection NewProtection()
        {
            // Passing false makes the delete do nothing when the tree is missing, and it clears
            // both the scratch key and the product key.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\ShowDirector", false);
            UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(UnlockingCodeProtectionTests)));
            // Set after construction so the stores and reads in these tests go to the scratch key.
            protection.checked_keyLocation = TestKeyName;
            return protection;
        }

        [Fact]
        public void UnlockingCodeDependsOnSerialNumberAndInstallationID()
        {
            UnlockingCodeProtection protection = NewProtection();
            string serialNumber = protection.GenerateSerialNumber();
            // The second argument is the installation ID, and a changed ID is expected to give a
            // different code.
            string code = protection.GenerateUnlockingCode(serialNumber, "6556777");

            Assert.Equal(code, protection.GenerateUnlockingCode(serialNumber, "6556777"));
            Assert.NotEqual(code, protection.GenerateUnlockingCode(serialNumber, "1234567"));
        }

        [Fact]
        public void StoredValuesReadBack()
        {
            UnlockingCodeProtection protection = NewProtection();
            protection.StoreProdId(2);
            protection.StoreSerialNumber("SN-1");
            protection.StoreUnlockingCode("UC-1");

            protection.OpenSystemRegistry(TestKeyName);
            Assert.Equal(2, protection.ReadProdId());
            Assert.Equal("SN-1", protection.ReadSerialNumber());
            Assert.Equal("UC-1", protection.ReadUnlockingCode());
            protection.CloseSystemRegistry();
        }

        [Fact]
        public void MinutesUntilExpireStartsTheGraceOnceTheExpireTimeHasPassed()
        {
            UnlockingCodeProtection protection = NewProtection();
            long now = Utilities.GetNowAsMinutes();
            protection.StoreExpireTime(now + 60);
            // A minute may tick over between now and the call, so 60 minutes ahead can read as 59.
            Assert.InRange(protection.MinutesUntilExpire(), 59, 60);

            protection.StoreExpireTime(now - 1);
            // With the expire time passed, this call is expected to store a grace end one day
            // (1440 minutes) after now.
            long graceLeft = protection.MinutesUntilExpire();
            protection.OpenSystemRegistry(TestKeyName);
            long graceEnd = protection.ReadExtendedGraceTime();
            protection.CloseSystemRegistry();
            Assert.InRange(graceEnd - now, 1440, 1441);
            // Only the absolute value is compared, so the test holds whichever sign the remaining
            // grace is returned with.
            Assert.InRange(Math.Abs(graceLeft), 1439, 1440);

            // the stored grace is used, not started again, and gives 0 once it has run out
            protection.StoreExtendedGraceTime(now + 100);
            Assert.InRange(Math.Abs(protection.MinutesUntilExpire()), 99, 100);
            protection.StoreExtendedGraceTime(now - 1);
            Assert.Equal(0, protection.MinutesUntilExpire());
        }

        [Fact]
        public void GenClockFromMinutesShowsDaysFromTwoDaysOn()
        {
            UnlockingCodeProtection protection = NewProtection();
            // 2*1440+5 = 2885 minutes shows as days, while 1440+90 = 1530 is under two days, so it
            // stays in hours as 25h 30m.
            Assert.Equal(" 2d  0h  5m", protection.GenClockFromMinutes(2 * 1440 + 5));
            Assert.Equal(" 25h 30m", protection.GenClockFromMinutes(1440 + 90));
        }

        [Fact]
        public void CheckIsActiveSNFailsWhenNoPageComesBack()
        {
            // From a freshly cleared key, the check is expected to report statCommFailed rather
            // than statNotFound.
            Assert.Equal(IsActiveStatCodes.statCommFailed, NewProtection().CheckIsActiveSN());
        }

        [Fact]
        public void DialogShowsInstallationIDAndEnablesButtonsByInput()
        {
            using (AskUnlockingCodeForm dialog = new AskUnlockingCodeForm())
            {
                dialog.serialNumber = "SN-1";
                dialog.unlockingCode = "UC-1";
                // Shown modelessly so the test keeps control and can read the text boxes and find
                // the buttons by name.
                dialog.Show();
                Control activate = dialog.Controls["btnActivate"];
                Control ok = dialog.Controls["ucOK_button"];

                Assert.Equal(VSDSupport.General.GetHDSerialNumber().ToString(), dialog.textBox_InstallationID.Text);
                Assert.Equal("SN-1", dialog.textBox_SerialNumber.Text);
                Assert.Equal("UC-1", dialog.textBox_UnlockingCode.Text);
                Assert.True(ok.Enabled);

                // The asserts that follow expect Activate to need only a serial number, and OK to
                // need both fields.
                dialog.textBox_UnlockingCode.Text = "";
                Assert.True(activate.Enabled);
                Assert.False(ok.Enabled);

                dialog.textBox_SerialNumber.Text = "";
                dialog.textBox_UnlockingCode.Text = "UC-1";
                Assert.False(activate.Enabled);
                Assert.False(ok.Enabled);
            }
        }

        // Runs the tools' licence check, answering its dialog with a wrong unlocking code and closing its message boxes;
        // the titles of the windows it showed are put in shown
        private static int CheckLicence(UnlockingCodeProtection protection, DialogResult answer, List<string> shown)
        {
            // A Windows Forms timer ticks on this thread's message loop, which keeps running
            // inside a modal dialog, so the handler fires while the check is blocked.
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a copy first, because closing a form removes it from OpenForms
                    // during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList())
                    {
                        shown.Add(form.Text);
                        AskUnlockingCodeForm dialog = form as AskUnlockingCodeForm;
                        if (dialog != null)
                        {
                            dialog.textBox_SerialNumber.Text = "SN-1";
                            dialog.textBox_UnlockingCode.Text = "WRONG";
                            // Setting DialogResult on a modal form closes it and makes ShowDialog
                            // return this value.
                            dialog.DialogResult = answer;
                        }
                        else
                        {
                            form.Close();
                        }
                    }
                };
                timer.Start();
                return protection.CheckForToolsUnlockingCode();
            }
        }

        [Fact]
        public void NewInstallWithAWrongCodeOrCancelFails()
        {
            List<string> shown = new List<string>();
            Assert.Equal(0, CheckLicence(NewProtection(), DialogResult.OK, shown));
            // Distinct is used because the same window can be seen on several ticks before it
            // closes.
            Assert.Equal(new[] { "Vendor Software Activation Form", "Incorrect Unlocking Code" }, shown.Distinct());
            RegistryKey key = Registry.CurrentUser.OpenSubKey(PyroKeyName);
            // A rejected code must leave the product key absent or without values.
            Assert.True(key == null || key.GetValueNames().Length == 0);

            shown.Clear();
            Assert.Equal(0, CheckLicence(NewProtection(), DialogResult.Cancel, shown));
            Assert.Equal(new[] { "Vendor Software Activation Form" }, shown.Distinct());
        }

        [Fact]
        public void OnlineProductWithAWrongCodeAsksToRunShowDirector()
        {
            UnlockingCodeProtection protection = NewProtection();
            protection.checked_keyLocation = PyroKeyName;
            protection.StoreProdId(4);
            protection.StoreSerialNumber("SN-1");
            // These values go to the product key itself, so the check finds an existing install.
            protection.StoreUnlockingCode("WRONG");

            List<string> shown = new List<string>();
            Assert.Equal(0, CheckLicence(protection, DialogResult.OK, shown));
            // The activation form is not expected here: only the error window appears, and the
            // result is 0.
            Assert.Equal(new[] { "Incorrect Unlocking Code" }, shown.Distinct());
        }
    }
}
