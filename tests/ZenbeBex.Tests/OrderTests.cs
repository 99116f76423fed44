/*
 * Checks that an Order comes back from a JSON save with its customer, groups, ranges and copies
 * intact. Normalize refuses a negative discount or a price book in another currency, and upgrades
 * schema 1 data. PageGroups.ApplyProfile copies a group profile onto a job only for the settings
 * the job follows.
 */
using System.IO;
using Xunit;
using ZenteVel;

namespace ZenbeBex.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Reopened writes to a fresh folder, reads the order back and normalizes it, so assertions
        /// see what a reopened file holds.
        /// </summary>
        static Order Reopened(Order order)
        {
            string path = Path.Combine(Files.Folder(), "order.json");
            Json.Write(path, order);
            Order opened = Json.Read<Order>(path);
            opened.Normalize();
            return opened;
        }

        [Fact]
        public void SavedOrderOpensWithItsJobsOptionsGroupsAndGeneralCopies()
        {
            Order order = new Order { Customer = "مكتبة النور", GeneralCopies = 3 };
            order.Jobs.Add(new Job { SourcePath = "/orders/slides.pptx", GroupOverride = "slides", Options = new PrintOptions { Nup = 4, Range = "1-2", Copies = 1 } });
            order.Jobs.Add(new Job { SourcePath = "/orders/letter.pdf", GroupOverride = "a4", FollowOrderCopies = false, Options = new PrintOptions { Copies = 5, Duplex = false } });

            Order opened = Reopened(order);
            Assert.Equal("مكتبة النور", opened.Customer);
            Assert.Equal(new[] { "slides", "a4" }, new[] { opened.Jobs[0].GroupOverride, opened.Jobs[1].GroupOverride });
            // The first job saved 1 copy but comes back with 3, the order's GeneralCopies. The
            // second job has FollowOrderCopies false and keeps its 5.
            Assert.Equal(new[] { 4, 3, 5 }, new[] { opened.Jobs[0].Options.Nup, opened.Jobs[0].Options.Copies, opened.Jobs[1].Options.Copies });
            Assert.Equal("1-2", opened.Jobs[0].Options.Range);
            Assert.False(opened.Jobs[1].Options.Duplex);

            // The same order saved as schema 1 reopens as schema 2. Its first job then follows
            // neither order copies nor the profile, and keeps its own single copy.
            order.Schema = 1;
            Order legacy = Reopened(order);
            Assert.Equal(2, legacy.Schema);
            Assert.False(legacy.Jobs[0].FollowOrderCopies);
            Assert.False(legacy.Jobs[0].FollowProfile);
            Assert.Equal(1, legacy.Jobs[0].Options.Copies);
        }

        [Fact]
        public void NormalizeRefusesNegativeDiscountAndAnotherCurrency()
        {
            Assert.Throws<UserError>(() => new Order { Discount = -1 }.Normalize());
            Order order = new Order();
            // A slide price book whose Currency is set to this value is enough to make Normalize
            // throw.
            order.Profiles.SlidePrices = new PriceBook { Currency = "دينار" };
            Assert.Throws<UserError>(() => order.Normalize());
        }

        [Fact]
        public void GroupChangeKeepsRangeCopiesAndWhatTheJobDoesNotFollow()
        {
            Order order = new Order { GeneralCopies = 4 };
            order.Profiles.Slides = new PrintOptions { Nup = 6, Duplex = true, RightToLeft = true };
            Job own = new Job { GroupOverride = "slides", FollowOrderCopies = false, FollowDuplex = false, FollowDirection = false, Options = new PrintOptions { Range = "2-3", Copies = 5, Duplex = false, RightToLeft = false } };
            // Every Follow flag of this job is false, so it takes only Nup 6 from the slides
            // profile. Its range, 5 copies, single-sided printing and left-to-right direction all
            // stay.
            PageGroups.ApplyProfile(order, own);
            Assert.Equal(6, own.Options.Nup);
            Assert.Equal("2-3", own.Options.Range);
            Assert.Equal(5, own.Options.Copies);
            Assert.False(own.Options.Duplex);
            Assert.False(own.Options.RightToLeft);

            // A job left at its defaults follows everything: duplex and direction become true, and
            // copies become GeneralCopies 4.
            Job following = new Job { GroupOverride = "slides", Options = new PrintOptions { Duplex = false, RightToLeft = false } };
            PageGroups.ApplyProfile(order, following);
            Assert.Equal(new[] { true, true }, new[] { following.Options.Duplex, following.Options.RightToLeft });
            Assert.Equal(4, following.Options.Copies);
        }
    }
}
