/*
 * Checks key generation, key validation, the refusal of an empty key at activation and the machine
 * HWID, all through the shared LicensingService.Instance. A valid key is generated and then
 * altered one part at a time. Each altered key must fail, which shows that the tier, the number of
 * dash-separated parts, the prefix and the last character are all checked.
 */
using ARES.Core.Services;
using Xunit;

namespace ARES.Tests
{
    public class LicensingTests
    {
        private readonly LicensingService _svc = LicensingService.Instance;

        [Fact]
        public void KeyFormat_RejectsWrongTierPartCountAndSignature()
        {
            string key = _svc.GenerateLicenseKey("TRIAL", "OPERATOR");
            Assert.True(_svc.ValidateKeyFormat(key, "OPERATOR", out string tier));
            Assert.Equal("TRIAL", tier);

            Assert.False(_svc.ValidateKeyFormat(key.Replace("-TRIAL-", "-GOLD-"), "OPERATOR", out _));
            Assert.False(_svc.ValidateKeyFormat(key.Replace("-TRIAL-", "-LIFE-"), "OPERATOR", out _));
            Assert.False(_svc.ValidateKeyFormat(key + "-0000", "OPERATOR", out _));
            // Adding an extra dash group or dropping the last one changes the part count, and both
            // keys are refused.
            Assert.False(_svc.ValidateKeyFormat(key.Substring(0, key.LastIndexOf('-')), "OPERATOR", out _));
            Assert.False(_svc.ValidateKeyFormat("KEY" + key.Substring(4), "OPERATOR", out _));

            char last = key[key.Length - 1];
            // Swaps the last character between '0' and '1', so the altered key always differs from
            // the original whatever that character was.
            string altered = key.Substring(0, key.Length - 1) + (last == '0' ? '1' : '0');
            Assert.False(_svc.ValidateKeyFormat(altered, "OPERATOR", out _));
        }

        [Fact]
        public void KeyFormat_IsBoundToNameWithOperatorFallback()
        {
            string aliceKey = _svc.GenerateLicenseKey("LIFE", " alice ");
            // A lowercased key still validates against the upper-case name, though it was
            // generated for " alice " with spaces, so case and surrounding spaces do not matter.
            Assert.True(_svc.ValidateKeyFormat(aliceKey.ToLowerInvariant(), "ALICE", out _));
            Assert.False(_svc.ValidateKeyFormat(aliceKey, "mallory", out _));

            // A key generated without a name validates for any user name and still carries its
            // tier.
            string operatorKey = _svc.GenerateLicenseKey("PRO1");
            Assert.True(_svc.ValidateKeyFormat(operatorKey, "anyone at all", out string tier));
            Assert.Equal("PRO1", tier);
        }

        [Fact]
        public void Activate_EmptyKeyIsRefusedBeforeValidation()
        {
            var (success, message) = _svc.ActivateMachine("   ", "bob");
            Assert.False(success);
            Assert.Equal("Please enter a valid ARES License Key.", message);
        }

        [Fact]
        public void Hwid_HasFourGroupsOfFourHexDigitsAndIsStable()
        {
            string hwid = _svc.GetMachineHwid();
            Assert.Matches(@"^ARES-HWID-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", hwid);
            // A separately constructed service gives the same HWID, so the value does not depend
            // on one instance's state.
            Assert.Equal(hwid, new LicensingService().GetMachineHwid());
        }
    }
}
