/*
 * Fills each report builder of the card data layer from entities stored through the repositories,
 * and compares the items, flattened into strings by small formatting helpers, with expected lists.
 * The Store helpers build shared fixtures (groups, counter types, cards with counters and
 * accounts, service requests) and set the gold, silver, bonus and visits fields, so a test must
 * call them before it uses those fields. Each report's filters (counter types, groups, services,
 * deleted cards, dates) are checked by filling a second report over the same data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Domain.Reporting.CardCounters;
using Brarovo.Card.Domain.Reporting.CardUsageCounts;
using Brarovo.Card.Domain.Reporting.OrganizationCounters;
using Brarovo.Card.Domain.Reporting.SoldCards;
using Brarovo.Card.Domain.Reporting.Visits;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// Card counters, configurable card counters, organization counters, card usage counts, sold
    /// cards and visits reports, each on its own new database.
    /// </summary>
    public class CountersSalesAndVisitsReportsTests
    {
        /// <summary>
        /// Fixed creation date given to the fixture cards, so WhenCreated can be compared exactly.
        /// </summary>
        private static readonly DateTime Created = new DateTime(2024, 1, 10, 9, 0, 0);

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own data layer and
        /// database.
        /// </summary>
        private readonly CardDataLayer layer = CardDb.Create();

        /// <summary>
        /// Set by StoreGroups and StoreTypes; null in a test that has not called them.
        /// </summary>
        private AccessorGroup gold;
        private AccessorGroup silver;
        private CounterType bonus;
        private CounterType visits;

        [Fact]
        public void CardCountersListOwnAndAccountCountersOfLiveCards()
        {
            StoreCounters();
            var report = new CardCountersReport();
            layer.CardCountersReportBuilder.FillReport(report);

            // account counters first; expired bonus shows its default; deleted account, counter and card left out
            Assert.Equal(new[] { "001 v1 Visits 3", "001 b1 Bonus 0", "002 b2 Bonus 5", "002 VIP Note 0" },
                report.Items.Select(i => i.Number + " " + i.CounterCode + " " + i.CounterTypeName + " " + N(i.CounterValue)));
            // The account counter v1 still carries its card's external id, group, client, activity
            // and creation date.
            var first = report.Items[0];
            Assert.Equal(new object[] { "card-001", "Gold", "Ivan", ActivityStatus.Active, false, Created },
                new object[] { first.ExternalId, first.AccessorGroupName, first.ClientName, first.Activity, first.IsCardDeleted, first.WhenCreated });
            // Card 002 has no owner, so its client id is null.
            Assert.Null(report.Items[2].ClienId);
        }

        [Fact]
        public void CardCountersFilterByCounterTypesAndGroupsAndTakeDeletedCardsWhenAsked()
        {
            StoreCounters();
            var report = new CardCountersReport
            {
                IncludeDeletedCards = true,
                CounterTypes = new[] { bonus.Id },
                AccessorGroups = new[] { gold.Id }
            };
            layer.CardCountersReportBuilder.FillReport(report);

            // Only bonus counters of gold cards remain: b1, expired, shows 0, and b3 appears
            // because deleted cards are asked for; b2 (silver), v1 and VIP are filtered out.
            Assert.Equal(new[] { "001 b1 0 False", "003 b3 9 True" },
                report.Items.Select(i => i.Number + " " + i.CounterCode + " " + N(i.CounterValue) + " " + i.IsCardDeleted));
        }

        [Fact]
        public void ConfigurableCardCountersGiveTextsAndValueRetrieverValuesPerCard()
        {
            var note = StoreCounters();
            var report = new ConfigurableCardCountersReport();
            layer.ConfigurableCardCountersReportBuilder.FillReport(report);

            // Card 003 is deleted and left out by default.
            Assert.Equal(new[] { "001", "002" }, report.Items.Select(i => i.Number));
            // Visits has no value retrievers, so it is left out; Amount is MinLimit, Sum MaxLimit, Count the value
            Assert.Equal(new[] { bonus.Id }, report.Items[0].CounterInfoByCounterType.Keys);
            // Card 001's Count is 0 although b1 holds 7, since b1 has expired, as in the first
            // test; card 002 has no limits, so its Amount and Sum are 0.
            Assert.Equal(new[] { "Amount 2", "Sum 10", "Count 0" }, Values(report.Items[0], bonus));
            Assert.Equal(new[] { "Amount 0", "Sum 0", "Count 5" }, Values(report.Items[1], bonus));
            // The note counter gets one entry whose text value is the counter's code, VIP.
            var text = report.Items[1].CounterInfoByCounterType[note.Id].Single();
            Assert.True(text.IsTextValue);
            Assert.Equal("VIP", text.TextValue);

            // counters of a deleted counter type are left out with their type
            visits.IsDeleted = true;
            layer.Repositories.CounterType.Update(visits);
            var again = new ConfigurableCardCountersReport();
            layer.ConfigurableCardCountersReportBuilder.FillReport(again);
            Assert.Equal(new[] { "001", "002" }, again.Items.Select(i => i.Number));
        }

        [Fact]
        public void OrganizationCountersListOwnAndAccountCountersFilteredByCounterTypes()
        {
            StoreTypes();
            // Beta is deleted, so its counter x is not expected in either report.
            var beta = new Organization { Name = "Beta", IsDeleted = true };
            beta.Counters.Add(Saved(Counter(bonus, "x", 8)));
            layer.Repositories.Organization.Add(beta);
            var alpha = new Organization { Name = "Alpha", ExternalId = "org-a" };
            alpha.Counters.Add(Saved(Counter(bonus, "o1", 4)));
            alpha.Accounts.Add(Saved(new Account { Counters = { Saved(Counter(visits, "o2", 6)) } }));
            layer.Repositories.Organization.Add(alpha);

            var all = new OrganizationCountersReport();
            layer.OrganizationCountersReportBuilder.FillReport(all);
            var bonuses = new OrganizationCountersReport { CounterTypes = new[] { bonus.Id } };
            layer.OrganizationCountersReportBuilder.FillReport(bonuses);

            // The account counter o2 comes before the own counter o1, the same order as in the
            // card counters report.
            Assert.Equal(new[] { "Alpha org-a o2 Visits 6", "Alpha org-a o1 Bonus 4" },
                all.Items.Select(i => i.Name + " " + i.ExternalId + " " + i.CounterCode + " " + i.CounterTypeName + " " + N(i.CounterValue)));
            // The filter keeps only the bonus counter; the visits counter on the account is
            // dropped.
            Assert.Equal(new[] { "o1" }, bonuses.Items.Select(i => i.CounterCode));
        }

        [Fact]
        public void CardUsageCountsGroupCardsByUsagesPerCardInThePeriod()
        {
            var services = StoreUsages();
            // DateTo is midnight of 31 March; all counted requests are on 5 March, so that
            // boundary does not matter here.
            var report = new CardUsageCountsReport { DateFrom = new DateTime(2024, 3, 1), DateTo = new DateTime(2024, 3, 31) };
            layer.CardUsageCountsReportBuilder.FillReport(report);

            // per card: A 2, B 3, C 2 (two services), D 1; E is deleted, February and aborted requests left out
            Assert.Equal(new[] { "Gold 2 2 4", "Gold 3 1 3", "Silver 1 1 1" }, Usages(report));
            // Each item is a group and a usages-per-card value: Gold 2 2 4 is A and C with two
            // usages each, four in all.
            Assert.Equal(gold.Id, report.Items[0].GroupId);

            // Deleted cards are included but silver and the second service are not, so E counts
            // and C drops to one usage.
            var filtered = new CardUsageCountsReport
            {
                DateFrom = report.DateFrom, DateTo = report.DateTo, IncludeDeletedCards = true,
                AccessorGroups = new[] { gold.Id }, Services = new[] { services[0].Id }
            };
            layer.CardUsageCountsReportBuilder.FillReport(filtered);

            // first service only, gold only: A 2, B 3, C 1, E 1
            Assert.Equal(new[] { "Gold 1 2 2", "Gold 2 1 2", "Gold 3 1 3" }, Usages(filtered));
        }

        [Fact]
        public void SoldCardsSplitIntoActiveNotActivatedAndBlockedPerMonthAndGroup()
        {
            StoreGroups();
            // Cards x1 to x4 and y1 are dated the 15th of the given month of 2024; z1 is deleted
            // and w1 lies before DateFrom.
            Sold(gold, "x1", 1, ActivityStatus.Active);
            Sold(gold, "x2", 1, ActivityStatus.Active);
            Sold(gold, "x3", 1, ActivityStatus.NotActivated);
            Sold(gold, "x4", 2, ActivityStatus.Deactivated);
            Sold(silver, "y1", 1, ActivityStatus.NotActivated);
            Sold(gold, "z1", 1, ActivityStatus.Active, true);
            Card(gold, "w1", new DateTime(2023, 12, 20), ActivityStatus.Active);
            // The range spans January and February 2024; 29 February exists because 2024 is a leap
            // year.
            var report = new SoldCardsReport { DateFrom = new DateTime(2024, 1, 1), DateTo = new DateTime(2024, 2, 29) };
            layer.SoldCardsReportBuilder.FillReport(report);
            var filtered = new SoldCardsReport
            {
                DateFrom = report.DateFrom, DateTo = report.DateTo, IncludeDeletedCards = true, AccessorGroups = new[] { gold.Id }
            };
            layer.SoldCardsReportBuilder.FillReport(filtered);

            // date group: total active notActivated blocked
            Assert.Equal(new[] { "2024-01-01 Gold: 3 2 1 0", "2024-01-01 Silver: 1 0 1 0", "2024-02-01 Gold: 1 0 0 1" }, Sold(report));
            // The filtered report adds deleted z1 to January's gold active count and drops silver
            // y1.
            Assert.Equal(new[] { "2024-01-01 Gold: 4 3 1 0", "2024-02-01 Gold: 1 0 0 1" }, Sold(filtered));
        }

        [Fact]
        public void VisitsCountPresentAtStartAndArrivalsAndPresencePerHour()
        {
            StoreGroups();
            Service came = TestData.Service(layer, "came", gold), left = TestData.Service(layer, "left", gold);
            CardAccessor a = TestData.Card(layer, gold, "a"), b = TestData.Card(layer, gold, "b"), c = TestData.Card(layer, gold, "c");
            // The 9 March requests set the state at the start of the 10th: a arrived at 20:00 and
            // stayed, while b arrived at 9:00 and left at 12:00.
            Request(came, a, new DateTime(2024, 3, 9, 20, 0, 0));
            Request(came, b, new DateTime(2024, 3, 9, 9, 0, 0));
            Request(left, b, new DateTime(2024, 3, 9, 12, 0, 0));
            Request(came, b, new DateTime(2024, 3, 10, 10, 15, 0));
            Request(came, c, new DateTime(2024, 3, 10, 10, 20, 0));
            Request(left, b, new DateTime(2024, 3, 10, 10, 30, 0));
            Request(came, b, new DateTime(2024, 3, 10, 10, 40, 0));
            // Card d is silver and is removed by the group filter set below.
            Request(came, TestData.Card(layer, silver, "d"), new DateTime(2024, 3, 10, 10, 50, 0));
            foreach (var card in new[] { a, b, c })
            {
                // All three gold cards leave at 11:05, so every gold arrival has a departure.
                Request(left, card, new DateTime(2024, 3, 10, 11, 5, 0));
            }
            var report = Visits(new DateTime(2024, 3, 10));
            report.AccessorGroups = new[] { gold.Id };
            layer.VisitsReportBuilder.FillReport(report);

            // a is present from the day before; at 10 o'clock b came twice and left once, c came; all left at 11
            var day = report.Items.Single();
            Assert.Equal(new DateTime(2024, 3, 10), day.Key);
            Assert.Equal(Enumerable.Range(1, 11), day.Value.Keys.OrderBy(h => h));
            // Hour 1 has no arrival and one present card, a, carried over from the 9th; hour 11
            // expects two arrivals and three present cards.
            Assert.Equal(new[] { "0 1", "2 3" }, new[] { day.Value[1], day.Value[11] }.Select(i => i.CameCount + " " + i.PresentCount));
            Assert.Equal(new[] { 1, 11 }, new[] { report.MinHour, report.MaxHour });
        }

        [Fact]
        public void VisitsWithMoreDeparturesThanArrivalsFail()
        {
            StoreGroups();
            TestData.Service(layer, "came", gold);
            // The came service has no requests, so the day holds one departure and no arrival for
            // card a.
            Request(TestData.Service(layer, "left", gold), TestData.Card(layer, gold, "a"), new DateTime(2024, 3, 10, 8, 0, 0));

            Assert.Throws<BusinessProcessException>(() => layer.VisitsReportBuilder.FillReport(Visits(new DateTime(2024, 3, 10))));
        }

        private void StoreGroups()
        {
            // Both groups are stored and kept in fields for the filters and assertions.
            gold = TestData.Group(layer, "Gold");
            silver = TestData.Group(layer, "Silver");
        }

        private void StoreTypes()
        {
            bonus = new CounterType { Name = "Bonus" };
            // Bonus gets three value retrievers; visits gets none, which keeps it out of the
            // configurable report.
            bonus.ValueRetrieverTypes = new List<ValueRetrieverType> { ValueRetrieverType.Amount, ValueRetrieverType.Sum, ValueRetrieverType.Count };
            // The entity returned by Add replaces the field, so later counters reference the
            // stored type.
            bonus = layer.Repositories.CounterType.Add(bonus);
            visits = layer.Repositories.CounterType.Add(new CounterType { Name = "Visits" });
        }

        /// <summary>
        /// 001 (Gold, Ivan): expired bonus b1 7 (default 0, limits 2..10), deleted counter, account
        /// counter v1 3, deleted account; 002 (Silver): bonus b2 5 not yet expired, note VIP;
        /// 003 (Gold, deleted): bonus b3 9. Returns the text counter type.
        /// </summary>
        private CounterType StoreCounters()
        {
            StoreGroups();
            StoreTypes();
            var note = layer.Repositories.CounterType.Add(new CounterType { Name = "Note", IsTextValue = true });
            var ivan = layer.Repositories.Client.Add(new Client(LegalPosition.Individual, "Ivan", null));

            var first = NewCard(gold, "001", Created, ActivityStatus.Active, owner: ivan);
            var b1 = Counter(bonus, "b1", 7);
            b1.IsActive = true;
            // Expiry dates are set relative to DateTime.Now, so b1 has already expired and b2 has
            // not at whatever time the tests run.
            b1.ExpireDate = DateTime.Now.AddDays(-1);
            b1.MinLimit = 2;
            b1.MaxLimit = 10;
            first.Counters.Add(Saved(b1));
            // The deleted counter has no value; it must not appear in any report.
            first.Counters.Add(Saved(new Counter { CounterType = bonus, Code = "gone", IsDeleted = true }));
            first.Accounts.Add(Saved(new Account { Counters = { Saved(Counter(visits, "v1", 3)) } }));
            first.Accounts.Add(Saved(new Account { IsDeleted = true, Counters = { Saved(Counter(visits, "v2", 4)) } }));
            layer.Repositories.CardAccessor.Add(first);

            var second = NewCard(silver, "002", Created, ActivityStatus.Active);
            var b2 = Counter(bonus, "b2", 5);
            // b2's default of 1 is not shown, because b2 has not expired and reports its value of
            // 5.
            b2.DefaultValue = 1;
            b2.IsActive = true;
            b2.ExpireDate = DateTime.Now.AddDays(1);
            second.Counters.Add(Saved(b2));
            second.Counters.Add(Saved(new Counter { CounterType = note, Code = "VIP" }));
            layer.Repositories.CardAccessor.Add(second);

            // The fifth argument marks card 003 as deleted.
            var third = NewCard(gold, "003", Created, ActivityStatus.Active, true);
            third.Counters.Add(Saved(Counter(bonus, "b3", 9)));
            layer.Repositories.CardAccessor.Add(third);
            return note;
        }

        /// <summary>
        /// Gold A, B, C, deleted E; Silver D. March requests of the first service: A 2, B 3, C 1,
        /// D 1, E 1; of the second: C 1. Left out: A in February, B aborted.
        /// </summary>
        private Service[] StoreUsages()
        {
            StoreGroups();
            var services = new[] { TestData.Service(layer, "s1", gold), TestData.Service(layer, "s2", gold) };
            var march = new DateTime(2024, 3, 5, 12, 0, 0);
            var cards = new Dictionary<string, CardAccessor>
            {
                { "A", TestData.Card(layer, gold, "A") }, { "B", TestData.Card(layer, gold, "B") },
                { "C", TestData.Card(layer, gold, "C") }, { "D", TestData.Card(layer, silver, "D") },
                { "E", Card(gold, "E", Created, ActivityStatus.Active, true) }
            };
            // Each character names a card, giving service s1 these request counts: A 2, B 3, C 1,
            // D 1 and E 1.
            foreach (var name in "AABBBCDE")
            {
                Request(services[0], cards[name.ToString()], march);
            }
            Request(services[1], cards["C"], march);
            // This February request falls before DateFrom, and the aborted one is not counted, as
            // the March totals show.
            Request(services[0], cards["A"], new DateTime(2024, 2, 15));
            Request(services[0], cards["B"], march, ServiceRequestStatus.Aborted);
            return services;
        }

        /// <summary>
        /// Accounts and counters are stored before their owner, so the report tests do not rest on how
        /// the owner's cascade treats new children.
        /// </summary>
        private T Saved<T>(T entity) where T : BaseEntity
        {
            return layer.Repositories.GetRepository<T>().Add(entity);
        }

        private static Counter Counter(CounterType type, string code, decimal value)
        {
            return new Counter { CounterType = type, Code = code, Value = value };
        }

        private CardAccessor Card(AccessorGroup group, string number, DateTime created, ActivityStatus activity, bool deleted = false)
        {
            return layer.Repositories.CardAccessor.Add(NewCard(group, number, created, activity, deleted));
        }

        private static CardAccessor NewCard(AccessorGroup group, string number, DateTime created, ActivityStatus activity,
                                            bool deleted = false, Client owner = null)
        {
            return new CardAccessor
            {
                Number = number, ExternalId = "card-" + number, Group = group, Owner = owner,
                CreationDate = created, Activity = activity, IsDeleted = deleted
            };
        }

        private void Sold(AccessorGroup group, string number, int month, ActivityStatus activity, bool deleted = false)
        {
            // Every sold card is created on the 15th, so each lands in the month given.
            Card(group, number, new DateTime(2024, month, 15), activity, deleted);
        }

        private void Request(Service service, CardAccessor card, DateTime time,
                             ServiceRequestStatus status = ServiceRequestStatus.Completed)
        {
            // Requests are Completed unless a status is passed.
            layer.Repositories.ServiceRequest.Add(new ServiceRequest { Service = service, Source = card, Time = time, Status = status });
        }

        private static VisitsReport Visits(DateTime day)
        {
            return new VisitsReport
            {
                DateFrom = day, DateTo = day.AddDays(1).AddSeconds(-1),
                CameServiceExternalId = "svc-came", LeftServiceExternalId = "svc-left"
            };
        }

        private static IEnumerable<string> Values(ConfigurableCardCountersItem item, CounterType type)
        {
            // Lists the counter type's entries as retriever type and value, in the order the
            // report gives them.
            return item.CounterInfoByCounterType[type.Id].Select(i => i.ValueRetrieverType + " " + N(i.Value));
        }

        private static string N(decimal value)
        {
            // Example: 5.00m becomes 5, 2.5m becomes 2.5 and 0 becomes 0, so decimals compare the
            // same whatever their scale or the current culture.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> Usages(CardUsageCountsReport report)
        {
            // Fields: group name, usages per card, number of cards, total usages.
            return report.Items.Select(i => i.GroupName + " " + i.UsagesPerCardCount + " " + i.CardsCount + " " + i.TotalUsagesCount);
        }

        private static IEnumerable<string> Sold(SoldCardsReport report)
        {
            // The date is printed as yyyy-MM-dd, and the totals follow in the order total, active,
            // not activated, blocked.
            return report.Items.Select(i => string.Format("{0:yyyy-MM-dd} {1}: {2} {3} {4} {5}",
                i.Date, i.GroupName, i.TotalSold, i.Active, i.NotActivated, i.Blocked));
        }
    }
}
