/*
 * Runs each report builder of the data layer against one shared seed. A helper per report fills a
 * report object for a period, then flattens its items into one string, ordered ordinally or by
 * time, so a whole result set compares in a single assertion. The expected numbers come from the
 * seed amounts and dates in the class summary. Most tests read only seeded rows and differ in the
 * filters they set before FillReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Domain.Reporting;
using Brarovo.Card.Domain.Reporting.CardInfo;
using Brarovo.Card.Domain.Reporting.CardOperationTurnover;
using Brarovo.Card.Domain.Reporting.CardUsage;
using Brarovo.Card.Domain.Reporting.Events;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;
using Brarovo.Card.Domain.Reporting.ExternalRequests;
using Brarovo.Card.Domain.Reporting.OperationsList;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// Turnover, operation turnover, card usage, expenses, events, external requests and operations
    /// list reports. The period of most tests is March 2024; the seed is:
    /// o1 Bank→1001 100 (10.02), o2 1001→Shop 30 (20.02), o3 Bank→2001 50 (05.01),
    /// o4 Bank→1001 5 (01.03 00:00), o5 1001→Shop 20 (05.03), o6 Bank→1002 70 (10.03),
    /// o7 1004(deleted)→Shop 10 (11.03), o8 1001→Shop 500 aborted (12.03), and through the POS
    /// controller now: n1 1001→Shop 10 (pay), n2 1001→1002 3 (move), n3 2001→Shop 4 (fee).
    /// 1001, 1002, 1004 are Gold, 2001 Silver; 1001 belongs to Ann of the Bank.
    /// </summary>
    public class OperationsAndEventsReportsTests : IClassFixture<OperationsAndEventsReportsTests.Seeded>
    {
        /// <summary>
        /// The default period runs from March 1 up to April 1, both at midnight.
        /// </summary>
        private static readonly DateTime March = new DateTime(2024, 3, 1);
        private static readonly DateTime April = new DateTime(2024, 4, 1);

        private readonly Seeded seed;
        private readonly CardDataLayer layer;

        public OperationsAndEventsReportsTests(Seeded seeded)
        {
            seed = seeded;
            layer = seeded.Layer;
        }

        /// <summary>
        /// T builds a midnight date in the seed year.
        /// </summary>
        private static DateTime T(int month, int day)
        {
            return new DateTime(2024, month, day);
        }

        /// <summary>
        /// One database with the seed for the whole class; the tests only add events and external
        /// requests, which no other test reads.
        /// </summary>
        public class Seeded
        {
            public readonly CardDataLayer Layer = CardDb.Create();
            public readonly AccessorGroup Gold, Silver;
            public readonly Organization Shop, Bank;
            public readonly CardAccessor C1, C2, C3, C4;
            public readonly Service Pay, Topup, Move, Fee;
            public readonly ServiceRequest O4, O5, O6, O7, O8, N1, N2, N3;
            public readonly RegisteredServer Server;
            /// <summary>
            /// This id is attached only to O5. The detailed usage test reads it back, and shows N2,
            /// which has none, giving Guid.Empty.
            /// </summary>
            public readonly Guid ClientRequest = Guid.NewGuid();

            public Seeded()
            {
                var layer = Layer;
                Gold = TestData.Group(layer, "Gold");
                Silver = TestData.Group(layer, "Silver");
                Shop = TestData.Organization(layer, "Shop");
                Bank = TestData.Organization(layer, "Bank");
                // Only C1 gets Ann as owner, so an owner-organization filter on the Bank leaves
                // only card 1001.
                var ann = layer.Repositories.Client.Add(new Client(LegalPosition.Individual, "Ann", Bank));
                C1 = TestData.Card(layer, Gold, "1001", ann);
                C2 = TestData.Card(layer, Gold, "1002");
                C3 = TestData.Card(layer, Silver, "2001");
                C4 = TestData.Card(layer, Gold, "1004");
                // The card is created first, then flagged deleted and updated, so its row and its
                // operation o7 stay in the database.
                C4.IsDeleted = true;
                layer.Repositories.CardAccessor.Update(C4);
                Pay = TestData.Service(layer, "pay", Gold, Shop);
                // Pay alone is made financial with service type "Sale". The other services have no
                // type, which is why the top-up row reads a null ServiceTypeId.
                Pay.IsFinancial = true;
                Pay.ServiceType = layer.Repositories.GetRepository<ServiceType>().Add(new ServiceType { Name = "Sale" });
                layer.Repositories.Service.Update(Pay);
                Topup = TestData.Service(layer, "topup", Gold);
                Move = TestData.Service(layer, "move", Gold);
                Fee = TestData.Service(layer, "fee", Silver, Shop);
                Server = layer.Repositories.RegisteredServer.Add(new RegisteredServer { InstanceName = "node-1" });

                // o1 to o3 fall before March and feed only opening balances and the per-month
                // expenses run from February.
                Op(Topup, Bank, C1, 100, T(2, 10));
                Op(Pay, C1, Shop, 30, T(2, 20));
                Op(Topup, Bank, C3, 50, T(1, 5));
                // O4 sits exactly on the period start and counts inside the period.
                O4 = Op(Topup, Bank, C1, 5, March);
                O5 = Op(Pay, C1, Shop, 20, T(3, 5), ServiceRequestStatus.Completed, ClientRequest);
                O6 = Op(Topup, Bank, C2, 70, T(3, 10));
                O7 = Op(Pay, C4, Shop, 10, T(3, 11));
                // O8 is Aborted: turnover, usage and expenses skip it, while the operations list
                // shows it.
                O8 = Op(Pay, C1, Shop, 500, T(3, 12), ServiceRequestStatus.Aborted);
                // The controller stamps these with the time of the call rather than a seed date.
                // Only the usage reports, whose period ends an hour after DateTime.Now, include
                // them.
                N1 = layer.PosController.ProcessService(Pay, C1, Shop, 10);
                N2 = layer.PosController.ProcessService(Move, C1, C2, 3);
                N3 = layer.PosController.ProcessService(Fee, C3, Shop, 4);
            }

            /// <summary>
            /// Op stores a ServiceRequest straight through the repository with the given time and
            /// status, without the controller.
            /// </summary>
            private ServiceRequest Op(Service service, Accountable source, Accountable destination, decimal value, DateTime time,
                                      ServiceRequestStatus status = ServiceRequestStatus.Completed, Guid? clientRequest = null)
            {
                return Layer.Repositories.ServiceRequest.Add(new ServiceRequest
                {
                    Service = service, Source = source, Destination = destination, Value = value, Time = time, Status = status,
                    ClientRequestId = clientRequest
                });
            }
        }

        private CardTurnoverReport Turnover(bool byCards, Action<CardTurnoverReport> setup = null)
        {
            // byCards picks grouping by cards or by organizations, never both. setup then changes
            // flags before FillReport runs.
            var report = new CardTurnoverReport { DateFrom = March, DateTo = April, GroupByCards = byCards, GroupByOrganizations = !byCards };
            if (setup != null)
            {
                setup(report);
            }
            layer.CardTurnoverReportBuilder.FillReport(report);
            return report;
        }

        private static string Rows(CardTurnoverReport report)
        {
            // Each row reads group, then card or organization, then initial/income/expenses,
            // ending in " deleted" for a deleted card. Rows are joined in ordinal order.
            return string.Join("; ", report.Items
                .Select(i => string.Format("{0}{1}{2} {3:0.##}/{4:0.##}/{5:0.##}{6}", i.GroupName, i.CardNumber, i.OrganizationName,
                                           i.InitialBalance, i.Income, i.Expenses, i.IsCardDeleted ? " deleted" : ""))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void CardTurnoverByCardsHasOpeningBalanceFromBeforeThePeriodAndListsEarlierOnlyCardsUnlessOnlyUsedAsked()
        {
            // o4 at the period start is income of the period, not of the opening balance.
            Assert.Equal("Gold1001 70/5/20; Gold1002 0/70/0; Silver2001 50/0/0", Rows(Turnover(true)));
            Assert.Equal("Gold1001 70/5/20; Gold1002 0/70/0", Rows(Turnover(true, r => r.ShowOnlyUsedCards = true)));
            // Deleted 1004 appears only when asked, with o7's 10 as expense.
            Assert.Equal("Gold1001 70/5/20; Gold1002 0/70/0; Gold1004 0/0/10 deleted; Silver2001 50/0/0",
                         Rows(Turnover(true, r => r.IncludeDeletedCards = true)));
        }

        [Fact]
        public void CardTurnoverByOrganizationsKeepsDeletedCardsAndFiltersByCardTypesServicesAndOrganizations()
        {
            // GoldBank opens with o1's 100 and gains o4 5 + o6 70 = 75. GoldShop opens at -30 from
            // o2 and takes o5 20 + o7 10 = 30, so deleted card 1004 counts here without any flag.
            Assert.Equal("GoldBank 100/75/0; GoldShop -30/0/30; SilverBank 50/0/0", Rows(Turnover(false)));
            // Each filter narrows rows independently: Silver cards only, the pay service only, or
            // the Bank only.
            Assert.Equal("SilverBank 50/0/0", Rows(Turnover(false, r => r.CardTypesFilter = new[] { seed.Silver.Id })));
            Assert.Equal("GoldShop -30/0/30", Rows(Turnover(false, r => r.ServicesFilter = new[] { seed.Pay.Id })));
            Assert.Equal("GoldBank 100/75/0; SilverBank 50/0/0", Rows(Turnover(false, r => r.OrganizationsFilter = new[] { seed.Bank.Id })));
        }

        private string Operations(Action<CardOperationTurnoverReport> setup = null)
        {
            var report = new CardOperationTurnoverReport { DateFrom = March, DateTo = April };
            if (setup != null)
            {
                setup(report);
            }
            layer.CardOperationTurnoverReportBuilder.FillReport(report);
            // Items are ordered by time and show card, service, organization, day, signed sum and
            // the balance before the operation.
            return string.Join("; ", report.Items.OrderBy(i => i.Time)
                .Select(i => string.Format("{0} {1} {2} {3} {4:0.##} before {5:0.##}", i.CardNumber, i.ServiceName, i.OrganizationName,
                                           i.Time.ToString("dd.MM"), i.Sum, i.BalanceBeforeOperation)));
        }

        [Fact]
        public void CardOperationTurnoverGivesSignedSumsAndBalancesBeforeEachOperationThenFilters()
        {
            // Sums are signed, so the payment reads -20. Balances run per card: 1001 holds 70
            // before o4 and 75 before o5. O7 on the deleted card and aborted O8 are absent.
            Assert.Equal("1001 topup Bank 01.03 5 before 70; 1001 pay Shop 05.03 -20 before 75; 1002 topup Bank 10.03 70 before 0", Operations());
            // Filters apply after the balances: the Bank top-up still moves the balance of the Shop payment.
            Assert.Equal("1001 pay Shop 05.03 -20 before 75", Operations(r => r.OrganizationsFilter = new[] { seed.Shop.Id }));
            Assert.Equal("1001 topup Bank 01.03 5 before 70; 1002 topup Bank 10.03 70 before 0", Operations(r => r.ServicesFilter = new[] { seed.Topup.Id }));
            // SkipBalanceBeforeOperation leaves each balance at 0 instead of computing it.
            Assert.Equal("1001 pay Shop 05.03 -20 before 0",
                         Operations(r => { r.OrganizationsFilter = new[] { seed.Shop.Id }; r.SkipBalanceBeforeOperation = true; }));
        }

        private string Usage(Action<CardUsageReport> setup = null)
        {
            // The period ends an hour after now so the controller operations N1 to N3 fall inside
            // it.
            var report = new CardUsageReport { DateFrom = March, DateTo = DateTime.Now.AddHours(1) };
            if (setup != null)
            {
                setup(report);
            }
            layer.CardUsageReportBuilder.FillReport(report);
            // Items are grouped per card, service and counteragent, show sum and count, and are
            // sorted ordinally.
            return string.Join("; ", report.Items
                .Select(i => string.Format("{0} {1} {2} {3} {4:0.##} x{5}{6}", i.CardGroupName, i.CardNumber, i.ServiceName, i.CounteragentName,
                                           i.TotalValue, i.UsagesNum, i.IsCardDeleted ? " deleted" : ""))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void CardUsageSumsAndCountsPerCardServiceAndCounteragentWithFilters()
        {
            // Only operations with the card as source appear, so the top-ups into cards are
            // absent. 1001 pay Shop sums o5 20 + N1 10 = 30 over two uses, with O8 aborted.
            Assert.Equal("Gold 1001 move 1002 3 x1; Gold 1001 pay Shop 30 x2; Silver 2001 fee Shop 4 x1", Usage());
            Assert.Equal("Gold 1001 move 1002 3 x1; Gold 1001 pay Shop 30 x2; Gold 1004 pay Shop 10 x1 deleted; Silver 2001 fee Shop 4 x1",
                         Usage(r => r.IncludeDeletedCards = true));
            Assert.Equal("Silver 2001 fee Shop 4 x1", Usage(r => r.CardTypesFilter = new[] { seed.Silver.Id }));
            Assert.Equal("Gold 1001 move 1002 3 x1", Usage(r => r.ServicesFilter = new[] { seed.Move.Id }));
            // The organizations filter matches the counteragent: Shop keeps pay and fee, but not
            // the move to card 1002.
            Assert.Equal("Gold 1001 pay Shop 30 x2; Silver 2001 fee Shop 4 x1", Usage(r => r.OrganizationsFilter = new[] { seed.Shop.Id }));
        }

        [Fact]
        public void DetailedCardUsageGivesOneItemPerOperation()
        {
            var report = new DetailedCardUsageReport { DateFrom = March, DateTo = DateTime.Now.AddHours(1) };
            layer.DetailedCardUsageReportBuilder.FillReport(report);

            // Items are keyed by request id: one per completed operation from a live card, so O7
            // and O8 are missing.
            var items = report.Items.ToDictionary(i => i.RequestId);
            Assert.Equal(new[] { seed.O5.Id, seed.N1.Id, seed.N2.Id, seed.N3.Id }.OrderBy(g => g), items.Keys.OrderBy(g => g));
            var first = items[seed.O5.Id];
            Assert.Equal(new object[] { "1001", seed.C1.Id, "pay", seed.Shop.Id, "Shop", 20m, T(3, 5), seed.ClientRequest, ActivityStatus.Active, seed.Gold.Id },
                         new object[] { first.CardNumber, first.CardId, first.ServiceName, first.CounteragentId, first.CounteragentName,
                                        first.TotalValue, first.Time, first.ClientRequestId, first.CardActivityStatus, first.CardGroupId });
            Assert.Equal(seed.C2.Id, items[seed.N2.Id].CounteragentId);
            // A request without a client request id reads Guid.Empty, not null.
            Assert.Equal(Guid.Empty, items[seed.N2.Id].ClientRequestId);
        }

        private static string Expenses(IReportBuilder<ExpensesPerPeriodReport> builder, DateTime from, Action<ExpensesPerPeriodReport> setup = null)
        {
            // The period end is always April. The builder decides how PeriodResults are bucketed,
            // keyed by the bucket's start date, and Total sums all cards.
            var report = new ExpensesPerPeriodReport { DateFrom = from, DateTo = April };
            if (setup != null)
            {
                setup(report);
            }
            builder.FillReport(report);
            return string.Join("; ", report.Items.OrderBy(i => i.CardNumber)
                .Select(i => string.Format("{0} {1:0.##} [{2}]", i.CardNumber, i.Total,
                                           string.Join(" ", i.PeriodResults.OrderBy(p => p.Key).Select(p => string.Format("{0:dd.MM}={1:0.##}", p.Key, p.Value))))))
                + string.Format(" | {0:0.##}", report.Total);
        }

        [Fact]
        public void ExpensesPerDaySumCompletedOperationsPerCardAndDayWithServicesFilterAndDeletedCards()
        {
            // Completed operations are summed per card whichever side the card is on: 1001 takes
            // o4 5 + o5 20 = 25, and 1002 takes o6 70, for 95 in all. With the pay filter and
            // deleted cards, 1001 keeps 20 and 1004 adds o7's 10.
            Assert.Equal("1001 25 [01.03=5 05.03=20]; 1002 70 [10.03=70] | 95", Expenses(layer.ExpensesPerDayReportBuilder, March));
            Assert.Equal("1001 20 [05.03=20]; 1004 10 [11.03=10] | 30",
                         Expenses(layer.ExpensesPerDayReportBuilder, March, r => { r.ServicesFilter = new[] { seed.Pay.Id }; r.IncludeDeletedCards = true; }));
        }

        [Fact]
        public void ExpensesPerMonthAndWithoutDetalizationWithOrganizationsFilter()
        {
            // From February 1, 1001 sums o1 100 + o2 30 = 130 in February and 25 in March, making
            // 155. 1002 has 70, for a total of 225. January's o3 is outside.
            Assert.Equal("1001 155 [01.02=130 01.03=25]; 1002 70 [01.03=70] | 225", Expenses(layer.ExpensesPerMonthReportBuilder, T(2, 1)));
            // Without detalization each card gets one bucket dated at the period start.
            Assert.Equal("1001 25 [01.03=25]; 1002 70 [01.03=70] | 95", Expenses(layer.ExpensesWithoutDetalizationReportBuilder, March));

            // Organization of the card's owner: only 1001 belongs to the Bank.
            var report = new ExpensesPerPeriodReport { DateFrom = March, DateTo = April, OrganizationsFilter = new[] { seed.Bank.Id } };
            layer.ExpensesWithoutDetalizationReportBuilder.FillReport(report);
            var item = Assert.Single(report.Items);
            // Only card 1001 passes this filter, with its owner Ann, her organization and its
            // March total of 25.
            Assert.Equal(new object[] { "1001", "Ann", "Bank", 25m }, new object[] { item.CardNumber, item.CardOwnerName, item.OrganizationName, item.Total });
        }

        private List<EventItem> Events(int page, int size, params string[] codes)
        {
            // PageNum counts from 1, and EventCodes narrows by type code when given.
            var report = new EventsReport { DateFrom = March, DateTo = April, PageNum = page, PageSize = size, EventCodes = codes };
            layer.EventsReportBuilder.FillReport(report);
            return report.Items;
        }

        [Fact]
        public void EventsGivesOnePageNewestFirstFilteredByCodesWithNames()
        {
            var events = layer.Repositories.GetRepository<Event>();
            var e1 = events.Add(new Event { Date = T(3, 2), EventTypeCode = "Login", Card = seed.C1.Id, Organization = seed.Shop.Id, InstanceId = seed.Server.Id, Comment = "hi" });
            var e2 = events.Add(new Event { Date = T(3, 3), EventTypeCode = "Error", Card = seed.C2.Id });
            var e3 = events.Add(new Event { Date = T(3, 4), EventTypeCode = "Login", Organization = seed.Bank.Id });
            // This May event falls outside the period and never appears.
            events.Add(new Event { Date = T(5, 1), EventTypeCode = "Login" });

            // Newest first, page 1 of size 2 holds e3 and e2, and page 2 holds only e1 with names
            // resolved from card, organization and server ids.
            Assert.Equal(new[] { e3.Id, e2.Id }, Events(1, 2).Select(e => e.Id));
            var last = Assert.Single(Events(2, 2));
            Assert.Equal(new object[] { e1.Id, "1001", "Shop", "node-1", "hi", "Login" },
                         new object[] { last.Id, last.CardName, last.OrganizationName, last.InstanceName, last.Comment, last.EventTypeCode });
            Assert.Equal(new[] { e3.Id, e1.Id }, Events(1, 5, "Login").Select(e => e.Id));
            // e2 has no organization, so its name stays null.
            Assert.Null(Events(1, 5, "Error")[0].OrganizationName);

            // an event whose card has no row any more is listed without a card name
            events.Add(new Event { Date = T(3, 5), EventTypeCode = "Error", Card = Guid.NewGuid() });
            // The added event is the newest in March, so the one-item first page shows it.
            Assert.Null(Events(1, 1).Single().CardName);
        }

        [Fact]
        public void EventsPageNumberOrSizeNotPositiveIsRejected()
        {
            // Page number 0 or page size 0 is rejected with BusinessProcessException before any
            // query.
            Assert.Throws<BusinessProcessException>(() => Events(0, 10));
            Assert.Throws<BusinessProcessException>(() => Events(1, 0));
        }

        [Fact]
        public void ExternalRequestsGivesSuccessfulOnesInThePeriodNewestFirstWithNames()
        {
            var requests = layer.Repositories.ExternalServiceRequest;
            // Each request gets a fresh ServiceRequestId, ids of source, destination and service,
            // the seeded server and Value 12.
            Func<DateTime, ExternalServiceRequestStatus, Accountable, Accountable, Service, ExternalServiceRequest> add = (time, status, source, destination, service) =>
                requests.Add(new ExternalServiceRequest
                {
                    ServiceRequestId = Guid.NewGuid(), ProcessingTime = time, Status = status, SourceId = source.Id, DestinationId = destination.Id,
                    ServiceId = service.Id, ExternalServerId = seed.Server.Id, ServiceRequestStatus = ServiceRequestStatus.Completed, Value = 12
                });
            var x1 = add(T(3, 2), ExternalServiceRequestStatus.Success, seed.C1, seed.Shop, seed.Pay);
            var x2 = add(T(3, 6), ExternalServiceRequestStatus.Success, seed.Bank, seed.C2, seed.Topup);
            // An Error status and a May date keep these two out of the report.
            add(T(3, 7), ExternalServiceRequestStatus.Error, seed.C1, seed.Shop, seed.Pay);
            add(T(5, 1), ExternalServiceRequestStatus.Success, seed.C1, seed.Shop, seed.Pay);

            var report = new ExternalRequestsReport { DateFrom = March, DateTo = April };
            layer.ExternalRequestsReportBuilder.FillReport(report);
            // Only successful requests in the period appear, newest first: x2 on 03.06, then x1.
            Assert.Equal(new[] { x2.Id, x1.Id }, report.Items.Select(i => i.Id));
            // Source and destination names come from either an organization name or a card number,
            // depending on what the id belongs to.
            Assert.Equal(new[] { "Bank 1002 topup node-1", "1001 Shop pay node-1" },
                         report.Items.Select(i => string.Join(" ", i.SourceName, i.DestinationName, i.ServiceName, i.InstanceName)));
            Assert.Equal(12m, report.Items[1].Value);
        }

        [Fact]
        public void OperationsListGivesOperationsOfThePeriodNewestFirstLeavingDeletedCardsOutUnlessAsked()
        {
            var report = new OperationsListReport { DateFrom = March, DateTo = April };
            layer.OperationsListReportBuilder.FillReport(report);
            // Aborted O8 is listed, while O7, whose source card is deleted, is not. O8 on 12.03
            // comes first, down to O4 on 01.03.
            Assert.Equal(new[] { seed.O8.Id, seed.O6.Id, seed.O5.Id, seed.O4.Id }, report.Items.Select(i => i.Id));
            var sale = report.Items[2];
            Assert.Equal(new object[] { "1001", "Shop", "pay", "Sale", true, ServiceRequestStatus.Completed, 20m, T(3, 5) },
                         new object[] { sale.SourceName, sale.DestinationName, sale.ServiceName, sale.ServiceTypeName, sale.IsFinancial,
                                        sale.ServiceRequestStatus, sale.Value, sale.Time });
            var topUp = report.Items[3];
            // The top-up service has no type and is not financial. The destination is card 1001,
            // given by number and id.
            Assert.Equal(new object[] { "Bank", "1001", null, false, seed.C1.Id }, new object[] { topUp.SourceName, topUp.DestinationName, topUp.ServiceTypeId, topUp.IsFinancial, topUp.DestinationId });
            Assert.Equal(ServiceRequestStatus.Aborted, report.Items[0].ServiceRequestStatus);

            report = new OperationsListReport { DateFrom = March, DateTo = April, IncludeDeletedCards = true };
            layer.OperationsListReportBuilder.FillReport(report);
            // IncludeDeletedCards brings back O7, whose source is flagged as deleted.
            Assert.Equal(new[] { seed.O8.Id, seed.O7.Id, seed.O6.Id, seed.O5.Id, seed.O4.Id }, report.Items.Select(i => i.Id));
            Assert.True(report.Items[1].IsSourceDeleted);
        }
    }
}
