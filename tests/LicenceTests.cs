/*
 * Checks that work is refused without a licence. A build throws the licence's deny reason and
 * leaves model space, the site's result and the stored data unchanged. Rebuilding all sites
 * reports that reason for each site. The activation panel reports an empty key and a refused key
 * through its status callback.
 */
using System.Collections.Generic;
using CivilKit.Shared.Licensing;
using Grading.Civil;
using Grading.Civil.Services;
using Grading.Civil.Storage;
using Xunit;

namespace Grading.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void Build_WithoutLicence_IsRefusedAndChangesNothing()
        {
            using var d = new Drawing(licensed: false);
            // Model space is captured before the build so the test can show that nothing was added
            // or erased.
            var before = d.ModelSpace();
            var e = Assert.Throws<UserException>(() => GradingService.Build(d.Doc, d.S));
            Assert.Equal(GradingService.License.DenyReason(), e.Message);
            Assert.Contains("1.0.0", e.Message);
            Assert.Equal(before, d.ModelSpace());
            Assert.Null(d.S.Result);
            Assert.Empty(GradingStore.LoadAll(d.Db));
        }

        [Fact]
        public void RebuildAll_WithoutLicence_ReportsEachSite()
        {
            using var d = new Drawing(licensed: false);
            // A second site on the same lines shows that the deny reason is reported once per
            // site, prefixed with the site name.
            d.Site("Площадка 2", d.Boundary, d.Building);
            new Commands().RebuildAll();
            var deny = GradingService.License.DenyReason();
            Assert.Contains("«Площадка 1»: " + deny, d.Out.ToString());
            Assert.Contains("«Площадка 2»: " + deny, d.Out.ToString());
        }

        [Fact]
        public void Activate_EmptyKeyAndServerRefusal()
        {
            // The callback collects the status texts in order, so statuses[0] comes from the
            // empty-key attempt and statuses[1] from the refused key.
            var statuses = new List<string>();
            var panel = new LicensePanel(GradingService.License, "Проектная поверхность участка", statuses.Add);
            panel.ActivateCommand.Execute(null);
            panel.Key = "AAAA-BBBB-CCCC";
            panel.ActivateCommand.Execute(null);
            Assert.Equal("Введите ключ лицензии.", statuses[0]);
            Assert.Contains("отклонил ключ «AAAA-BBBB-CCCC»", statuses[1]);
            // After the refused key, both the panel and the shared licence stay unusable.
            Assert.False(panel.LicenseOk);
            Assert.False(GradingService.License.CanUse);
        }
    }
}
