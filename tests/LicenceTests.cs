/*
 * Checks the trial and key rules against an injected clock, two copies of the trial record, one
 * key file and fixed machine bytes, all under a fresh folder. Each Make builds a new licence over
 * the same files, so every Status call reads state back from disk, as a restarted host would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanreTia.Licensing;
using Xunit;

namespace LanreTia.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// One day in seconds.
        /// </summary>
        const double Day = 24 * 3600;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "lanretia-lic-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Injected clock in seconds; tests move it forward or back.
        /// </summary>
        double _now = 1.8e9;

        CwrLicence Make(string trialFile = "a.trial", byte[] machine = null)
        {
            return new CwrLicence(5, "SimHub Pro Dash Set", "Test", "https://example.invalid", "Stops.",
                new List<ITextStore> { new FileTextStore(Path.Combine(_dir, trialFile)), new FileTextStore(Path.Combine(_dir, "b.trial")) },
                new List<ITextStore> { new FileTextStore(Path.Combine(_dir, "licence.key")) },
                () => _now, machine ?? new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        }

        [Fact]
        public void TrialRunsFor24HoursThenEnds()
        {
            var st = Make().Status();
            Assert.Equal("trial", st.State);
            // The first Status starts the trial with a full day left.
            Assert.Equal(Day, st.RemainingS);
            Assert.True(st.AllowsFull);

            _now += 3600;
            st = Make().Status();
            Assert.Equal(Day - 3600, st.RemainingS);
            // One hour in, the badge counts whole hours: 86400 − 3600 s is 23 h.
            Assert.Equal("Trial: 23h left", st.Badge);

            _now += Day;
            // After 25 h the trial has ended and full use stops.
            st = Make().Status();
            Assert.Equal("expired", st.State);
            Assert.False(st.AllowsFull);
            Assert.Equal("Trial ended", st.Badge);
        }

        [Fact]
        public void DeletingOneCopyDoesNotRestartTheTrial()
        {
            Make().Status();
            _now += 2 * Day;
            // The remaining copy still holds the start time, so the trial stays expired.
            File.Delete(Path.Combine(_dir, "a.trial"));
            Assert.Equal("expired", Make().Status().State);
        }

        [Fact]
        public void TamperedOrForeignRecordIsRefused()
        {
            Make().Status();
            string a = Path.Combine(_dir, "a.trial"), b = Path.Combine(_dir, "b.trial");
            // The edited record is copied over the other, so both agree with each other yet are
            // still refused.
            File.WriteAllText(a, File.ReadAllText(a).Replace("|18", "|19"));
            File.WriteAllText(b, File.ReadAllText(a));
            var st = Make().Status();
            Assert.Equal("tampered", st.State);
            Assert.Equal("Licence needed", st.Badge);

            File.Delete(a); File.Delete(b);
            Make().Status();
            // Records written for one machine's bytes are refused when read with other bytes.
            Assert.Equal("tampered", Make(machine: new byte[8]).Status().State);
        }

        [Fact]
        public void ClockRolledBackIsRefused()
        {
            Make().Status();
            // 901 s behind the last time seen is refused; 899 s behind, after the next step, is
            // accepted again.
            _now -= 901;
            Assert.Equal("rollback", Make().Status().State);
            _now += 2;
            Assert.Equal("trial", Make().Status().State);
        }

        [Fact]
        public void CheckKeyExplainsWhatIsWrong()
        {
            var lic = Make();
            // Asserts that the key is refused and returns the reason given.
            string Message(string text)
            {
                Assert.False(lic.CheckKey(text, out _, out var m, out _));
                return m;
            }
            Assert.Contains("box is empty", Message("  "));
            Assert.Contains("looks incomplete", Message("my key: CWR1-ABCDEF-GHIJKL"));
            Assert.Contains("No LanreTia licence key found", Message("hello there"));

            // A well-formed key that still fails the genuineness check. It is found inside other
            // text and in lower case, and activating it neither succeeds nor disturbs the trial.
            var raw = new byte[91];
            raw[0] = 1; raw[1] = 5;
            string key = CwrLicence.FormatKey(raw);
            Assert.Contains("isn't genuine", Message("Your key:\n" + key.ToLowerInvariant() + "\nThanks"));
            Assert.False(lic.Activate(key, out var msg));
            Assert.Contains("isn't genuine", msg);
            Assert.Equal("trial", lic.Status().State);
        }
    }
}
