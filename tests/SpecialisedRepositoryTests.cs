/*
 * Checks the query methods of the specialised repositories against rows added directly through
 * layer.Repositories. Most tests build a small mix of active rows, soft-deleted rows and rows
 * linked to other groups, organizations or counter types. Each then calls one lookup and compares
 * the result, often as a sorted comma-separated string from Names, so order does not matter.
 * Across these tests, rows flagged IsDeleted, or reachable only through a deleted link, are left
 * out, and a row reached through two links appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    /// <summary>The specialised repositories, through the start's factory.</summary>
    public class SpecialisedRepositoryTests
    {
        /// <summary>
        /// Fixed reference time for creation dates and request times, so ordering and equality
        /// assertions do not depend on the clock.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 1);

        private readonly CardDataLayer layer = CardDb.Create();

        /// <summary>
        /// Sorts before joining, so two sets of names compare equal as strings whatever order the
        /// query returned.
        /// </summary>
        private static string Names(IEnumerable<string> names)
        {
            return string.Join(",", names.OrderBy(n => n));
        }

        private Client Client(string code, Organization org = null, bool deleted = false, params IntervalType[] periods)
        {
            return layer.Repositories.Client.Add(new Client(LegalPosition.Legal, "cl-" + code, org)
            {
                Code = code, EMail = code + "@m", IsDeleted = deleted, NotificationPeriods = periods.ToList()
            });
        }

        /// <summary>
        /// Adds the card through the CardAccessor repository so a test can set owner, deletion and
        /// a known creation date; ExternalId is "card-" plus the number, which lookups returning
        /// card names report.
        /// </summary>
        private CardAccessor Card(AccessorGroup group, string number, Client owner = null, bool deleted = false)
        {
            return layer.Repositories.CardAccessor.Add(new CardAccessor
            {
                Number = number, ExternalId = "card-" + number, Group = group, Owner = owner, IsDeleted = deleted,
                Activity = ActivityStatus.Deactivated, CreationDate = T0
            });
        }

        /// <summary>
        /// Generic add through GetRepository&lt;T&gt; for entity types that have no dedicated
        /// helper.
        /// </summary>
        private T Add<T>(T entity) where T : class, Domain.BO.DB.IEntity
        {
            return layer.Repositories.GetRepository<T>().Add(entity);
        }

        /// <summary>
        /// The template accessor is stored first, because the group refers to it.
        /// </summary>
        private AccessorGroup Group(string name, Accessor template, bool deleted = false)
        {
            return Add(new AccessorGroup { Name = name, Template = Add(template), IsDeleted = deleted });
        }

        [Fact]
        public void GetUniqueByNumber_FindsTheOneActiveCard()
        {
            var group = TestData.Group(layer, "g");
            var card = Card(group, "1");
            // A deleted duplicate of number 1 must be ignored, while two active cards numbered 2
            // make that number ambiguous.
            Card(group, "1", deleted: true);
            Card(group, "2");
            Card(group, "2");
            var cards = layer.Repositories.CardAccessor;

            Assert.Equal(card.Id, cards.GetUniqueByNumber("1").Id);
            // No active card gives DataAccessException; more than one gives
            // BusinessProcessException.
            Assert.Throws<DataAccessException>(() => cards.GetUniqueByNumber("3"));
            Assert.Throws<BusinessProcessException>(() => cards.GetUniqueByNumber("2"));
        }

        [Fact]
        public void NotificationLookups_TakeActiveClientsAndCardsOfThePeriod()
        {
            var group = TestData.Group(layer, "g");
            // weekly has Week and Day; card 1 is the only active card of an active weekly client,
            // because card 2 is deleted, card 3's owner is deleted and card 4's owner has only
            // Day.
            var weekly = Client("a", null, false, IntervalType.Week, IntervalType.Day);
            var card = Card(group, "1", weekly);
            Card(group, "2", weekly, true);
            Card(group, "3", Client("b", null, true, IntervalType.Week));
            Card(group, "4", Client("c", null, false, IntervalType.Day));

            Assert.Equal(new[] { card.Id }, layer.Repositories.CardAccessor.GetCardIdsByClientIntervalType(IntervalType.Week));
            // The light client carries id, name, e-mail and code.
            var light = Assert.Single(layer.Repositories.Client.GetLightByNotificationPeriodType(IntervalType.Week));
            Assert.Equal(new object[] { weekly.Id, "cl-a", "a@m", "a" }, new object[] { light.Id, light.Name, light.EMail, light.Code });
        }

        [Fact]
        public void GetCardsByClientCodes_ReadsEveryBlock()
        {
            // A block size of 1 puts each requested code in its own block, so the result is
            // complete only if every block is read and merged.
            layer.SessionManager.MaxBlockSize = 1;
            var group = TestData.Group(layer, "g");
            var a = Client("a");
            Card(group, "1", a);
            Card(group, "2", a, true);
            Card(group, "3", Client("b"));
            Card(group, "4", Client("c"));

            // a gives card 1 (card 2 is deleted), c gives card 4 and x matches no client; card 3
            // belongs to b, which was not requested.
            var cards = layer.Repositories.CardAccessor.GetCardsByClientCodes(new[] { "a", "c", "x" });

            Assert.Equal("1,4", Names(cards.Select(c => c.Number)));
        }

        [Fact]
        public void CardGetAllLight_KeepsCardsWithoutOwner()
        {
            var group = TestData.Group(layer, "g");
            var owner = Client("a");
            var owned = Card(group, "1", owner);
            Card(group, "2");
            // Deleted card of the same owner, which is left out.
            Card(group, "3", owner, true);

            // Card 2 has no owner and is still returned, with Owner null.
            var light = layer.Repositories.CardAccessor.GetAllLight().OrderBy(c => c.Number).ToList();

            Assert.Equal(2, light.Count);
            var c1 = light[0];
            // The light card carries its group and owner as objects that hold id and name.
            Assert.Equal(new object[] { owned.Id, "1", "card-1", ActivityStatus.Deactivated, group.Id, "g", owner.Id, "cl-a", T0 },
                new object[] { c1.Id, c1.Number, c1.ExternalId, c1.Activity, c1.Group.Id, c1.Group.Name, c1.Owner.Id, c1.Owner.Name, c1.CreationDate });
            Assert.Null(light[1].Owner);
        }

        [Fact]
        public void ClientLookups_LeaveOutDeletedRows()
        {
            var org = TestData.Organization(layer, "o");
            // Two clients share code a, and only one of them has an organization; a third client
            // is deleted.
            var a = Client("a", org);
            Client("a");
            Client("b", null, true);
            var group = TestData.Group(layer, "g");
            Card(group, "1", a);
            Card(group, "2", a, true);
            var clients = layer.Repositories.Client;

            // Only active cards count, so card 2 is absent; the result holds the cards' external
            // ids.
            Assert.Equal("card-1", Names(clients.GetActiveCardsRelated(a)));
            // Code a appears once although two clients carry it, and the deleted client's code b
            // is left out.
            Assert.Equal(new[] { "a" }, clients.GetClientCodes());
            // Ordering by Organization == null puts the client with an organization first, because
            // false sorts before true.
            var light = clients.GetAllLight().OrderBy(c => c.Organization == null).ToList();
            Assert.Equal(2, light.Count);
            var l = light[0];
            Assert.Equal(new object[] { a.Id, "cl-a", LegalPosition.Legal, org.Id, "o" },
                new object[] { l.Id, l.Name, l.LegalPosition, l.Organization.Id, l.Organization.Name });
            Assert.Null(light[1].Organization);
        }

        [Fact]
        public void OrganizationLookups_LeaveOutDeletedRows()
        {
            var group = TestData.Group(layer, "g");
            var org = TestData.Organization(layer, "o");
            // With an organization, TestData.Service makes it the destination; "from" has it as
            // source, so both directions count.
            TestData.Service(layer, "to", group, org);
            Add(new Service { Name = "from", SourceOrganizations = { org } });
            Add(new Service { Name = "gone", SourceOrganizations = { org }, IsDeleted = true });
            TestData.Service(layer, "other", group, TestData.Organization(layer, "p"));
            Add(new Organization { Name = "q", IsDeleted = true });
            Client("a", org);
            Client("b", org, true);
            var orgs = layer.Repositories.Organization;

            // gone is deleted and other links a different organization, so neither is listed.
            Assert.Equal("from,to", Names(orgs.GetActiveOperationsRelated(org)));
            Assert.Equal("cl-a", Names(orgs.GetActiveClientsRelated(org)));
            // A deleted task alone does not mark the organization as used; adding an active task
            // flips the result.
            Add(new ScheduledTask { Organization = org, IsDeleted = true });
            Assert.False(orgs.IsInActiveScheduledTasks(org));
            Add(new ScheduledTask { Organization = org });
            Assert.True(orgs.IsInActiveScheduledTasks(org));
            // Deleted organization q is left out; each light row carries the name and the
            // ExternalId that TestData gave it.
            Assert.Equal("o org-o,p org-p", Names(orgs.GetAllLight().Select(o => o.Name + " " + o.ExternalId)));
        }

        [Fact]
        public void AccountTypeLookups_GoThroughActiveAccounts()
        {
            var type = Add(new AccountType { Name = "t" });
            var other = Add(new AccountType { Name = "u" });
            Add(new Service { Name = "s", AccountType = type });
            Add(new Service { Name = "gone", AccountType = type, IsDeleted = true });
            Add(new Service { Name = "other", AccountType = other });
            // Builds an account of the given type, optionally deleted.
            Func<AccountType, bool, Account> account = (t, deleted) => new Account { AccountType = t, IsDeleted = deleted };
            // o1 is the only organization that counts: o2's account is deleted, o3 itself is
            // deleted and o4's account has the other type.
            Add(new Organization { Name = "o1", Accounts = { account(type, false) } });
            Add(new Organization { Name = "o2", Accounts = { account(type, true) } });
            Add(new Organization { Name = "o3", Accounts = { account(type, false) }, IsDeleted = true });
            Add(new Organization { Name = "o4", Accounts = { account(other, false) } });
            Add(new CardAccessor { ExternalId = "c1", Accounts = { account(type, false) } });
            // Groups are reached through the accounts of their template: g2's account is deleted
            // and g3 is a deleted group.
            Group("g1", new Accessor { Accounts = { account(type, false) } });
            Group("g2", new Accessor { Accounts = { account(type, true) } });
            Group("g3", new Accessor { Accounts = { account(type, false) } }, true);
            var types = layer.Repositories.AccountType;

            // The deleted service gone and service other, of type u, are left out.
            Assert.Equal("s", Names(types.GetActiveOperationsRelated(type)));
            Assert.Equal("o1", Names(types.GetActiveOrganizationsRelated(type)));
            // Cards are reported by external id.
            Assert.Equal("c1", Names(types.GetActiveCardsRelated(type)));
            Assert.Equal("g1", Names(types.GetActiveAccessorGroupsRelated(type)));
        }

        [Fact]
        public void AccessorGroupLookups_LeaveOutDeletedRows()
        {
            var group = TestData.Group(layer, "g");
            var other = TestData.Group(layer, "h");
            // x is deleted and must be missed by every lookup, GetByNames included.
            Add(new AccessorGroup { Name = "x", IsDeleted = true });
            TestData.Service(layer, "both", group);
            // to uses group only as destination; both, from TestData.Service without an
            // organization, uses it on both sides.
            Add(new Service { Name = "to", SourceAccessorGroups = { other }, DestinationAccessorGroups = { group } });
            Add(new Service { Name = "gone", SourceAccessorGroups = { group }, IsDeleted = true });
            TestData.Service(layer, "other", other);
            Card(group, "1");
            Card(group, "2", null, true);
            Card(other, "3");
            var groups = layer.Repositories.AccessorGroup;

            Assert.Equal("both,to", Names(groups.GetActiveOperationsRelated(group)));
            Assert.Equal("card-1", Names(groups.GetActiveCardsRelated(group)));
            Add(new ScheduledTask { Group = group, IsDeleted = true });
            Assert.False(groups.IsInActiveScheduledTasks(group));
            Add(new ScheduledTask { Group = group });
            Assert.True(groups.IsInActiveScheduledTasks(group));
            // Unknown y and deleted x are skipped, and an empty name list gives an empty result.
            Assert.Equal("h", Names(groups.GetByNames(new[] { "h", "x", "y" }).Select(g => g.Name)));
            Assert.Empty(groups.GetByNames(new string[0]));
            // Joining id and name checks both fields of every light row in one comparison; deleted
            // x is absent.
            Assert.Equal(Names(new[] { group.Id + "g", other.Id + "h" }), Names(groups.GetAllLight().Select(g => g.Id + g.Name)));
        }

        [Fact]
        public void CounterTypeLookups_OwnAndAccountCountersOnce()
        {
            var ct = Add(new CounterType { Name = "ct" });
            var ct2 = Add(new CounterType { Name = "ct2" });
            Add(new CounterType { Name = "gone", IsDeleted = true });
            // o1 holds ct twice and is still listed once.
            Add(TestData.WithCounters(new Organization { Name = "o1" }, ct, ct));
            // o2 holds ct only through the second argument and still counts; o3 holds only ct2,
            // and o4 is deleted.
            Add(TestData.WithCounters(new Organization { Name = "o2" }, null, ct));
            Add(TestData.WithCounters(new Organization { Name = "o3" }, ct2, ct2));
            Add(TestData.WithCounters(new Organization { Name = "o4", IsDeleted = true }, ct, ct));
            // o5 reaches ct only through a deleted counter and through a counter on a deleted
            // account, so it is left out.
            Add(new Organization { Name = "o5", Counters = { new Counter { CounterType = ct, IsDeleted = true } },
                Accounts = { new Account { IsDeleted = true, Counters = { new Counter { CounterType = ct } } } } });
            Add(TestData.WithCounters(new CardAccessor { ExternalId = "c1" }, ct, ct));
            // Account types are reached through the first account of the accessor
            // TestData.WithCounters builds; a2 holds only ct2.
            Add(new AccountType { Name = "a1", Template = Add(TestData.WithCounters(new Accessor(), null, ct).Accounts[0]) });
            Add(new AccountType { Name = "a2", Template = Add(TestData.WithCounters(new Accessor(), null, ct2).Accounts[0]) });
            // a3's template holds ct twice, and the type is listed once.
            Add(new AccountType { Name = "a3", Template = Add(new Account { Counters = { new Counter { CounterType = ct }, new Counter { CounterType = ct } } }) });
            Group("g1", TestData.WithCounters(new Accessor(), ct));
            Group("g2", TestData.WithCounters(new Accessor(), null, ct));
            Group("g3", TestData.WithCounters(new Accessor(), ct, ct));
            // g4 is a deleted group.
            Group("g4", TestData.WithCounters(new Accessor(), ct), true);
            var types = layer.Repositories.CounterType;

            // c1 holds ct twice yet is listed once.
            Assert.Equal(new[] { "c1" }, types.GetActiveCardsRelated(ct));
            Assert.Equal(new[] { "o1", "o2" }, types.GetActiveOrganizationsRelated(ct).OrderBy(n => n));
            Assert.Equal(new[] { "a1", "a3" }, types.GetActiveAccountTypesRelated(ct).OrderBy(n => n));
            Assert.Equal(new[] { "g1", "g2", "g3" }, types.GetActiveAccessorGroupsRelated(ct).OrderBy(n => n));
            // Deleted type gone is skipped, and an empty name list gives nothing.
            Assert.Equal("ct,ct2", Names(types.GetByNames(new[] { "ct", "ct2", "gone" }).Select(t => t.Name)));
            Assert.Empty(types.GetByNames(new string[0]));
        }

        [Fact]
        public void GetUniqueFromMapping_TakesActiveServicesOnly()
        {
            var service = Add(new Service { Name = "s", ExternalMapping = { "m1" } });
            // A deleted service shares m1, and it alone holds m3.
            Add(new Service { Name = "old", ExternalMapping = { "m1", "m3" }, IsDeleted = true });
            var services = layer.Repositories.Service;

            // Only the active service counts, so m1 resolves to one service.
            Assert.Equal(service.Id, services.GetUniqueFromMapping("m1").Id);
            // Unlike GetUniqueByNumber, an unmatched mapping returns null instead of throwing.
            Assert.Null(services.GetUniqueFromMapping("m3"));
        }

        [Fact]
        public void GetAcceptableServices_MatchesBothParticipants()
        {
            var group = TestData.Group(layer, "g");
            var card = TestData.Card(layer, group, "1");
            var other = TestData.Card(layer, TestData.Group(layer, "h"), "2");
            var org = TestData.Organization(layer, "o");
            // The group is the source and the organization, when given, is the destination:
            // card-org goes from the group to o, and card-card from the group to the group.
            TestData.Service(layer, "card-org", group, org);
            TestData.Service(layer, "card-card", group);
            Add(new Service { Name = "org-card", SourceOrganizations = { org }, DestinationAccessorGroups = { group } });
            Add(new Service { Name = "gone", SourceAccessorGroups = { group }, DestinationOrganizations = { org }, IsDeleted = true });
            var services = layer.Repositories.Service;
            Func<ICollection<Service>, string> names = found => Names(found.Select(s => s.Name));

            // The arguments are source then destination, so swapping card and org finds org-card
            // instead of card-org; gone would also match card to org but is deleted.
            Assert.Equal("card-org", names(services.GetAcceptableServices(card, org)));
            Assert.Equal("org-card", names(services.GetAcceptableServices(org, card)));
            Assert.Equal("card-card", names(services.GetAcceptableServices(card, card)));
            // A card of group h matches no service.
            Assert.Empty(services.GetAcceptableServices(other, org));
            // A group can stand in for its cards as the source.
            Assert.Equal("card-org", names(services.GetAcceptableServices(group, org)));
            // Group h as source with the card as destination matches nothing.
            Assert.Empty(services.GetAcceptableServices(other.Group, card));
        }

        [Fact]
        public void ServiceLookups_FindHoldersOfItsCounterTypesOnce()
        {
            var ct = Add(new CounterType { Name = "ct" });
            var ct2 = Add(new CounterType { Name = "ct2" });
            var service = Add(new Service { Name = "s", CounterTypes = { ct, ct2 } });
            var gone = Add(new Service { Name = "gone", CounterTypes = { ct }, IsDeleted = true });
            // c1 holds both of the service's counter types and is listed once; c2 holds ct only.
            Add(TestData.WithCounters(new CardAccessor { ExternalId = "c1" }, ct, ct2));
            Add(TestData.WithCounters(new CardAccessor { ExternalId = "c2" }, null, ct));
            // c3 is deleted, c4 holds an unrelated type, and c5 reaches ct only through a deleted
            // counter or a deleted account.
            Add(TestData.WithCounters(new CardAccessor { ExternalId = "c3", IsDeleted = true }, ct, ct));
            Add(TestData.WithCounters(new CardAccessor { ExternalId = "c4" }, Add(new CounterType { Name = "x" })));
            Add(new CardAccessor { ExternalId = "c5", Counters = { new Counter { CounterType = ct, IsDeleted = true } },
                Accounts = { new Account { IsDeleted = true, Counters = { new Counter { CounterType = ct } } } } });
            Add(TestData.WithCounters(new Organization { Name = "o1" }, ct));
            Add(new AccountType { Name = "a1", Template = Add(new Account { Counters = { new Counter { CounterType = ct }, new Counter { CounterType = ct2 } } }) });
            // a2 holds ct only through a deleted counter.
            Add(new AccountType { Name = "a2", Template = Add(new Account { Counters = { new Counter { CounterType = ct, IsDeleted = true } } }) });
            Add(new AccessorGroup { Name = "g1", Template = Add(TestData.WithCounters(new Accessor(), ct)) });
            // g2 holds both types and is listed once; g3 is a deleted group.
            Add(new AccessorGroup { Name = "g2", Template = Add(TestData.WithCounters(new Accessor(), ct2, ct)) });
            Add(new AccessorGroup { Name = "g3", Template = Add(TestData.WithCounters(new Accessor(), ct)), IsDeleted = true });
            var services = layer.Repositories.Service;

            Assert.Equal(new[] { "c1", "c2" }, services.GetActiveCardsRelated(service).OrderBy(n => n));
            Assert.Equal(new[] { "o1" }, services.GetActiveOrganizationsRelated(service));
            Assert.Equal(new[] { "a1" }, services.GetActiveAccountTypesRelated(service));
            Assert.Equal(new[] { "g1", "g2" }, services.GetActiveAccessorGroupsRelated(service).OrderBy(n => n));
            // A deleted service relates to nothing, even though cards and groups still hold its
            // counter type.
            Assert.Empty(services.GetActiveCardsRelated(gone));
            Assert.Empty(services.GetActiveAccountTypesRelated(gone));
            Assert.Empty(services.GetActiveAccessorGroupsRelated(gone));
        }

        [Fact]
        public void ServiceTasksAndLightList_LeaveOutDeletedRows()
        {
            var service = Add(new Service { Name = "s", ExternalId = "e" });
            Add(new Service { Name = "gone", IsDeleted = true });
            var services = layer.Repositories.Service;
            // A deleted task does not count as use of the service.
            Add(new ScheduledTask { Service = service, IsDeleted = true });
            Assert.False(services.IsInActiveScheduledTasks(service));
            Add(new ScheduledTask { Service = service });

            Assert.True(services.IsInActiveScheduledTasks(service));
            // The deleted service gone is absent, leaving one light row with id, name and external
            // id.
            var light = Assert.Single(services.GetAllLight());
            Assert.Equal(new object[] { service.Id, "s", "e" }, new object[] { light.Id, light.Name, light.ExternalId });
        }

        /// <summary>
        /// Requests are stamped T0 plus the given minutes, which fixes their order, and each gets a
        /// fresh ClientRequestId so it can be found by it.
        /// </summary>
        private ServiceRequest Request(Accountable source, Accountable destination, int minute, bool abortable = true,
            ServiceRequest parent = null, ServiceRequestStatus status = ServiceRequestStatus.Active)
        {
            return Add(new ServiceRequest
            {
                Source = source, Destination = destination, Time = T0.AddMinutes(minute), IsAbortable = abortable,
                Status = status, ParentRequest = parent, ClientRequestId = Guid.NewGuid()
            });
        }

        [Fact]
        public void OperationFeed_NewestActiveTopLevelRequestsOfTheCard()
        {
            var group = TestData.Group(layer, "g");
            var card = TestData.Card(layer, group, "1");
            var other = TestData.Card(layer, group, "2");
            var r1 = Request(card, other, 1);
            var r2 = Request(other, card, 2);
            // r3 has no destination and is not abortable.
            var r3 = Request(card, null, 3, false);
            // child is a sub-request of r1.
            var child = Request(card, other, 4, true, r1);
            // Aborted at minute 5, so not active.
            Request(card, other, 5, true, null, ServiceRequestStatus.Aborted);
            // Between other and no one, so card is not involved.
            Request(other, null, 6);
            var requests = layer.Repositories.ServiceRequest;

            // Newest first, listing active top-level requests with the card as source or
            // destination: with the flag false the non-abortable r3 is left out, child and the
            // aborted request are not listed, and 5 is only an upper bound.
            Assert.Equal(new[] { r2.Id, r1.Id }, requests.GetLastActiveByAccessor(card, false, 5).Select(r => r.Id));
            // With the flag true r3 is included, and a limit of 2 stops the list after r3 and r2.
            Assert.Equal(new[] { r3.Id, r2.Id }, requests.GetLastActiveByAccessor(card, true, 2).Select(r => r.Id));
            // A limit of 0 is refused.
            Assert.Throws<BusinessProcessException>(() => requests.GetLastActiveByAccessor(card, true, 0));
            // r3 is newer but not abortable, so the newest active abortable request is r2 at
            // minute 2.
            Assert.Equal(r2.Id, requests.GetLastActiveAbortableByAccessor(card).Id);
            // A card with no requests gives null.
            Assert.Null(requests.GetLastActiveAbortableByAccessor(TestData.Card(layer, group, "3")));
            // Both ends of the period are included (minutes 2 and 4), for every card and including
            // child requests; the aborted request at minute 5 falls outside it.
            Assert.Equal(new[] { r2.Id, r3.Id, child.Id }.OrderBy(i => i),
                requests.GetByPeriod(T0.AddMinutes(2), T0.AddMinutes(4)).Select(r => r.Id).OrderBy(i => i));
            Assert.Equal(new[] { child.Id }, requests.GetChildRequests(r1).Select(r => r.Id));
            Assert.Equal(r3.Id, requests.GetByClientRequestId(r3.ClientRequestId.Value).Id);
            // An unknown client request id throws DataAccessException, while GetByRequestId on
            // external requests returns null.
            Assert.Throws<DataAccessException>(() => requests.GetByClientRequestId(Guid.NewGuid()));
        }

        private ExternalServiceRequest External(ExternalServiceRequestStatus status, int minute)
        {
            // ProcessingTime is T0 plus the minutes, which sets the expected order.
            return Add(new ExternalServiceRequest { ServiceRequestId = Guid.NewGuid(), Status = status, ProcessingTime = T0.AddMinutes(minute) });
        }

        [Fact]
        public void ExternalRequests_OldestFirstByStatusLimitAndSkips()
        {
            const ExternalServiceRequestStatus open = ExternalServiceRequestStatus.NotProcessed, error = ExternalServiceRequestStatus.Error;
            var e1 = External(open, 3);
            var e2 = External(open, 1);
            var e3 = External(open, 2);
            var e4 = External(error, 0);
            var e5 = External(ExternalServiceRequestStatus.Success, 4);
            var requests = layer.Repositories.ExternalServiceRequest;

            // Only NotProcessed rows, oldest processing time first: e2 at minute 1, e3 at 2, e1 at
            // 3.
            Assert.Equal(new[] { e2.Id, e3.Id, e1.Id }, requests.GetNotProcessedRequests().Select(r => r.Id));
            // A limit of 1 after skipping e2 leaves e3.
            Assert.Equal(new[] { e3.Id }, requests.GetNotProcessedRequests(1, new[] { e2.Id }).Select(r => r.Id));
            // Several statuses merge into one oldest-first list, so the Error row at minute 0
            // leads.
            Assert.Equal(new[] { e4.Id, e2.Id, e3.Id, e1.Id }, requests.GetRequestsByStatuses(new[] { open, error }).Select(r => r.Id));
            // Skipping e4 leaves only the Success row e5 within the limit of 5.
            Assert.Equal(new[] { e5.Id }, requests.GetRequestsByStatuses(new[] { error, e5.Status }, 5, new[] { e4.Id }).Select(r => r.Id));
            Assert.Equal(e5.Id, requests.GetByRequestId(e5.ServiceRequestId).Id);
            Assert.Null(requests.GetByRequestId(Guid.NewGuid()));
        }

        [Fact]
        public void RegisteredServers_ProblemWhenSilentRecoveredWhenBackAndFlagged()
        {
            // ago is how many seconds before now WhenLastConnected lies, and flag is
            // ConnectionErrorEventCreated, which may be null.
            Action<string, int, bool?, bool> server = (name, ago, flag, deleted) => Add(new RegisteredServer
            {
                InstanceName = name, WhenLastConnected = DateTime.Now.AddSeconds(-ago), ConnectionErrorEventCreated = flag, IsDeleted = deleted
            });
            server("silent", 600, null, false);
            server("unflagged", 600, false, false);
            server("flagged", 600, true, false);
            server("back", 5, true, false);
            server("gone", 600, null, true);
            // never has no connection time and matches neither lookup.
            Add(new RegisteredServer { InstanceName = "never" });
            var servers = layer.Repositories.RegisteredServer;

            // A problem server has been silent for longer than 60 seconds and is not yet flagged,
            // with null counting as not flagged; flagged is already flagged, back connected 5
            // seconds ago and gone is deleted.
            Assert.Equal("silent,unflagged", Names(servers.GetProblemServers(60).Select(s => s.InstanceName)));
            // A recovered server is flagged and connected within the window, so at 60 seconds only
            // back qualifies.
            Assert.Equal("back", Names(servers.GetRecoveredServers(60).Select(s => s.InstanceName)));
            // Widening the window to 3600 seconds also takes in flagged, last seen 600 seconds
            // ago.
            Assert.Equal("back,flagged", Names(servers.GetRecoveredServers(3600).Select(s => s.InstanceName)));
        }

        [Fact]
        public void ScheduledTaskGetAllLight_KeepsTasksWithoutReferences()
        {
            var group = TestData.Group(layer, "g");
            var service = Add(new Service { Name = "s" });
            var org = TestData.Organization(layer, "o");
            var full = Add(new ScheduledTask { Group = group, Service = service, Organization = org, IntervalType = IntervalType.Week, Value = 7 });
            var bare = Add(new ScheduledTask { IntervalType = IntervalType.Month, Value = 2 });
            // Deleted task, which is left out.
            Add(new ScheduledTask { Group = group, IsDeleted = true });

            // Ordering by Group == null puts the task with references first.
            var light = layer.Repositories.ScheduledTask.GetAllLight().OrderBy(t => t.Group == null).ToList();

            Assert.Equal(2, light.Count);
            var t1 = light[0];
            Assert.Equal(new object[] { full.Id, group.Id, "g", service.Id, "s", org.Id, "o", IntervalType.Week, 7m },
                new object[] { t1.Id, t1.Group.Id, t1.Group.Name, t1.Service.Id, t1.Service.Name, t1.Organization.Id, t1.Organization.Name, t1.IntervalType, t1.Value });
            var t2 = light[1];
            // A task without group, service or organization is still returned, with those fields
            // null.
            Assert.Equal(new object[] { bare.Id, null, null, null, IntervalType.Month, 2m },
                new object[] { t2.Id, t2.Group, t2.Service, t2.Organization, t2.IntervalType, t2.Value });
        }
    }
}
