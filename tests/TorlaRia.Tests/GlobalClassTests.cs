/*
 * Checks how lisansayarla maps a licence type, a day count and a start date to a message and a
 * state, running under tr-TR. The culture is restored in finally so later tests on the thread see
 * the old one.
 */
using System;
using System.Globalization;
using System.Linq;
using TorlaRia;
using Xunit;

namespace TorlaRia.Tests
{
    public class GlobalClassTests
    {
        [Fact]
        public void LisansayarlaUnderTurkishDates()
        {
            CultureInfo onceki = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                string bugun = DateTime.Now.ToString("dd.MM.yyyy");
                string onGunOnce = DateTime.Now.AddDays(-10).ToString("dd.MM.yyyy");
                string yirmiGunOnce = DateTime.Now.AddDays(-20).ToString("dd.MM.yyyy");
                // "0", and an unknown type such as "lisans" (checked last), both give "kapali".
                Assert.Equal("kapali", GlobalClass.lisansayarla("0", "", "")[1]);
                Assert.Equal("lisansli", GlobalClass.lisansayarla("1", "", "")[1]);
                // Type 2 is a demo: started today with 30 days, it reports 30 days left. Only the
                // first two elements are compared, so the result may hold more.
                Assert.Equal(new[] { "Demo Süresi: 30 Gün Kaldı", "demo" }, GlobalClass.lisansayarla("2", "30", bugun).Take(2));
                // Ten days after a start with a 10-day count already counts as expired, so the
                // last day itself is not usable.
                Assert.Equal("suredoldu", GlobalClass.lisansayarla("2", "10", onGunOnce)[1]);
                // Twenty days after a start with a 10-day count reports an overrun of 20 - 10 = 10
                // days.
                Assert.Equal(new[] { "Demo Süresi: 10 Gün Önce Doldu", "suredoldu" }, GlobalClass.lisansayarla("2", "10", yirmiGunOnce).Take(2));
                Assert.Equal(new[] { "Kullanım Süresi: 30 Gün Kaldı", "sureli" }, GlobalClass.lisansayarla("3", "30", bugun).Take(2));
                // Type 3 expires the same way as type 2, but here only the state is checked.
                Assert.Equal("suredoldu", GlobalClass.lisansayarla("3", "10", onGunOnce)[1]);
                Assert.Equal("suredoldu", GlobalClass.lisansayarla("3", "10", yirmiGunOnce)[1]);
                Assert.Equal("Bayi Seti", GlobalClass.lisansayarla("4", "", "")[1]);
                Assert.Equal("kapali", GlobalClass.lisansayarla("lisans", "", "")[1]);
            }
            finally
            {
                CultureInfo.CurrentCulture = onceki;
            }
        }
    }
}
