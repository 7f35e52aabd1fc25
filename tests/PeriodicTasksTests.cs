/*
 * Exercises the point-of-sale service path, the bulk executor and the periodic jobs against a
 * CardDataLayer from CardDb.Create(). Each test seeds cards, services and scheduled tasks through
 * the helpers below. It then calls PosController.ProcessService directly, runs a
 * BulkServiceExecutor, or builds a job through the layer's JobFactory and executes it. Finally it
 * reads the stored service requests and reloaded cards back through the repositories. Tests that
 * change the shared ServiceRequestContext.Instance.IsAutomatic flag or the log4net repository
 * settings restore them in a finally block, so the next test starts from the default state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Hibernate;
using Brarovo.Card.Hibernate.PeriodicalTasks;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Quartz;
using Quartz.Spi;
using Xunit;

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own layer, group and shop
    /// from the field initializer and constructor.
    /// </summary>
    public class PeriodicTasksTests
    {
        private readonly CardDataLayer layer = CardDb.Create();
        private readonly AccessorGroup group;
        private readonly Organization shop;

        /// <summary>
        /// Cards and services belong to group "guests" and organization "shop" unless a test asks
        /// otherwise; services meant to refuse a card are built on a second group.
        /// </summary>
        public PeriodicTasksTests()
        {
            group = TestData.Group(layer, "guests");
            shop = TestData.Organization(layer, "shop");
        }

        /// <summary>
        /// The job comes from layer.JobFactory, so it receives the layer's collaborators and batch
        /// size, as the last test checks; the bundle carries only a JobDetail naming the job type.
        /// </summary>
        private IJob NewJob<TJob>() where TJob : IJob
        {
            return layer.JobFactory.NewJob(new TriggerFiredBundle(new JobDetail(typeof(TJob))));
        }

        /// <summary>
        /// Calls Execute directly, outside any Quartz scheduler, so the job's effects are stored by
        /// the time Fire returns.
        /// </summary>
        private void Fire<TJob>() where TJob : IJob
        {
            NewJob<TJob>().Execute(new JobExecutionContext());
        }

        /// <summary>
        /// Loads every stored request and filters by service id in memory, so a test can count one
        /// service's requests while ignoring the rest.
        /// </summary>
        private List<ServiceRequest> Requests(Service service)
        {
            return layer.Repositories.ServiceRequest.GetAll().Where(r => r.Service.Id == service.Id).ToList();
        }

        /// <summary>
        /// Orders ids so two sets can be compared with Assert.Equal whatever order the repository
        /// returned them in.
        /// </summary>
        private static List<Guid> Sorted(IEnumerable<Guid> ids)
        {
            return ids.OrderBy(id => id).ToList();
        }

        /// <summary>
        /// Creates the card, applies the change, then writes it back with Update, so status, dates,
        /// activity or deletion are persisted before a job reads them.
        /// </summary>
        private CardAccessor Card(string number, Action<CardAccessor> change, AccessorGroup cardGroup = null)
        {
            var card = TestData.Card(layer, cardGroup ?? group, number);
            change(card);
            return layer.Repositories.CardAccessor.Update(card);
        }

        /// <summary>
        /// Reads the card again by id, so assertions see what the code under test stored rather
        /// than the test's local object.
        /// </summary>
        private CardAccessor Reload(CardAccessor card)
        {
            return layer.Repositories.CardAccessor.GetById(card.Id);
        }

        /// <summary>
        /// Every task targets the shared group and shop with a value of 6, which is the value
        /// executed requests are expected to carry; deleted adds a soft-deleted task.
        /// </summary>
        private ScheduledTask Task(Service service, IntervalType interval, DateTime next, bool deleted = false)
        {
            return layer.Repositories.ScheduledTask.Add(new ScheduledTask
            {
                Group = group, Service = service, Organization = shop, IntervalType = interval, Value = 6m, NextExecution = next, IsDeleted = deleted
            });
        }

        /// <summary>
        /// Pairs an activation and a block service in SystemServicesRegister; ProcessService and
        /// the activity job rely on this pairing, and one test deliberately leaves it out.
        /// </summary>
        private void Register(Service activation, Service block)
        {
            layer.Repositories.GetRepository<SystemServicesRegister>().Add(new SystemServicesRegister { SystemActivationService = activation, SystemBlockService = block });
        }

        [Fact]
        public void ProcessService_RecordsRequestAndAppliesSystemServices()
        {
            var card = TestData.Card(layer, group, "1");
            var bonus = TestData.Service(layer, "bonus", group, shop);
            // Activation and block get only the group, so they run from a card to a card, as the
            // calls below that pass the card on both sides show.
            var activation = TestData.Service(layer, "activation", group);
            var block = TestData.Service(layer, "block", group);
            Register(activation, block);

            // Bonus goes from the card to the shop with value 7; block and activation go from the
            // card to itself with zero value.
            var bonusRequest = layer.PosController.ProcessService(bonus, card, shop, 7m);
            var blockRequest = layer.PosController.ProcessService(block, card, card, 0m);
            // Reloaded before the activation call, so this snapshot keeps the blocked state that
            // the activation later overwrites.
            var blocked = Reload(card);
            // The flag marks the next request as automatic and is reset in finally, so a failing
            // call cannot leave it set for other tests.
            ServiceRequestContext.Instance.IsAutomatic = true;
            ServiceRequest activationRequest;
            try
            {
                activationRequest = layer.PosController.ProcessService(activation, card, card, 0m);
            }
            finally
            {
                ServiceRequestContext.Instance.IsAutomatic = false;
            }

            // Bonus was a manual call, so IsAutomatic is false, and Completed shows ProcessService
            // finishes the request within the call.
            var stored = layer.Repositories.ServiceRequest.GetById(bonusRequest.Id);
            Assert.Equal(new object[] { card.Id, shop.Id, 7m, ServiceRequestStatus.Completed, false },
                         new object[] { stored.Source.Id, stored.Destination.Id, stored.Value, stored.Status, stored.IsAutomatic });
            Assert.Equal(AccessorStatus.Inactive, blocked.Status);
            Assert.Equal(layer.Repositories.ServiceRequest.GetById(blockRequest.Id).Time, blocked.WhenBlocked);
            var activated = Reload(card);
            Assert.Equal(AccessorStatus.Active, activated.Status);
            Assert.Equal(layer.Repositories.ServiceRequest.GetById(activationRequest.Id).Time, activated.WhenActivated);
            Assert.True(layer.Repositories.ServiceRequest.GetById(activationRequest.Id).IsAutomatic);
        }

        [Fact]
        public void ProcessService_RefusesParticipantsTheServiceDoesNotAccept()
        {
            var bonus = TestData.Service(layer, "bonus", group, shop);
            var card = TestData.Card(layer, group, "1");
            // The stranger's group is not a source of bonus, and "bar" is not one of its
            // destinations, so each call below fails on one side only.
            var stranger = TestData.Card(layer, TestData.Group(layer, "others"), "2");

            Assert.Throws<BusinessProcessException>(() => layer.PosController.ProcessService(bonus, stranger, shop, 1m));
            Assert.Throws<BusinessProcessException>(() => layer.PosController.ProcessService(bonus, card, TestData.Organization(layer, "bar"), 1m));
            // A refused call leaves no request behind, not even a failed one.
            Assert.Empty(layer.Repositories.ServiceRequest.GetAll());
        }

        /// <summary>
        /// With three cards, a batch size of 2 gives batches of 2 and 1 and therefore two
        /// revisions, while a batch size of 0 gives one transaction for all three cards.
        /// </summary>
        [Theory]
        [InlineData(2, 2)]
        [InlineData(0, 1)]
        public void BulkServiceExecutor_RunsEachBatchInOneTransactionWithTheCardAsDestination(int batchSize, int transactions)
        {
            var gift = TestData.Service(layer, "gift", group);
            var ids = new[] { "1", "2", "3" }.Select(n => TestData.Card(layer, group, n).Id).ToList();

            // A null destination id makes each card the destination of its own request, as the
            // Destination assertion shows; Value is 3 here.
            new BulkServiceExecutor(layer.EntitiesManager, gift.Id, ids, null, layer.PosController, batchSize) { Value = 3m }.ExecuteService();

            var requests = Requests(gift);
            Assert.Equal(Sorted(ids), Sorted(requests.Select(r => r.Source.Id)));
            Assert.All(requests, r => Assert.Equal(new object[] { r.Source.Id, 3m, true }, new object[] { r.Destination.Id, r.Value, r.IsAutomatic }));
            // Requests written in one transaction share a Revision, so counting distinct revisions
            // counts transactions.
            Assert.Equal(transactions, requests.Select(r => r.Revision).Distinct().Count());
            // The executor marks its requests automatic and must clear the shared flag when it is
            // done.
            Assert.False(ServiceRequestContext.Instance.IsAutomatic);
        }

        [Fact]
        public void BulkServiceExecutor_RunsCardsOfAFailedBatchOneAtATime()
        {
            // gift accepts only guests cards as source, so the stranger from "others" makes a
            // batch that contains it fail.
            var gift = TestData.Service(layer, "gift", group, shop);
            var first = TestData.Card(layer, group, "1");
            var stranger = TestData.Card(layer, TestData.Group(layer, "others"), "2");
            var last = TestData.Card(layer, group, "3");

            // Batch size 3 puts all cards in one batch; after it fails, each card is retried
            // alone, so first and last still get requests and the stranger is skipped without an
            // exception escaping.
            new BulkServiceExecutor(layer.EntitiesManager, gift.Id, new[] { first.Id, stranger.Id, last.Id }, shop.Id, layer.PosController, 3) { Value = 4m }.ExecuteService();

            var requests = Requests(gift);
            Assert.Equal(Sorted(new[] { first.Id, last.Id }), Sorted(requests.Select(r => r.Source.Id)));
            Assert.All(requests, r => Assert.Equal(shop.Id, r.Destination.Id));
            // Different revisions show the two surviving requests were written in separate
            // transactions, not in the failed batch.
            Assert.NotEqual(requests[0].Revision, requests[1].Revision);
        }

        [Fact]
        public void ScheduledTasksExecutorJob_RunsDueTaskOnRegisteredCardsOfItsGroupOnce()
        {
            var fee = TestData.Service(layer, "fee", group, shop);
            var registered = TestData.Card(layer, group, "1");
            // Only registered qualifies: card 2 was never activated, card 3 is deleted and card 4
            // belongs to another group.
            Card("2", c => c.Activity = ActivityStatus.NotActivated);
            Card("3", c => c.IsDeleted = true);
            TestData.Card(layer, TestData.Group(layer, "others"), "4");
            var task = Task(fee, IntervalType.Day, DateTime.Today.AddDays(-3));

            // Fired twice: the first run moves NextExecution past today, so the second run finds
            // nothing due and adds no request.
            Fire<ScheduledTasksExecutorJob>();
            Fire<ScheduledTasksExecutorJob>();

            var request = Assert.Single(Requests(fee));
            Assert.Equal(new object[] { registered.Id, shop.Id, 6m, true },
                         new object[] { request.Source.Id, request.Destination.Id, request.Value, request.IsAutomatic });
            // Worked example: stepping one day at a time from today minus 3 gives today minus 2,
            // minus 1, today, then today plus 1, the first date after today; the missed days are
            // not replayed as extra requests.
            Assert.Equal(DateTime.Today.AddDays(1), layer.Repositories.ScheduledTask.GetById(task.Id).NextExecution);
        }

        [Fact]
        public void ScheduledTasksExecutorJob_MovesFailedTaskOnAndLeavesTasksNotDueAlone()
        {
            var fee = TestData.Service(layer, "fee", group, shop);
            // refusing accepts only cards of "others", so running it on the guests card fails.
            var refusing = TestData.Service(layer, "refusing", TestData.Group(layer, "others"), shop);
            TestData.Card(layer, group, "1");
            // Failed weekly task: today minus 3 plus 7 days gives today plus 4, and it is
            // rescheduled although no request was stored.
            var failed = Task(refusing, IntervalType.Week, DateTime.Today.AddDays(-3));
            var notDue = Task(fee, IntervalType.Day, DateTime.Today.AddDays(2));
            // A due but soft-deleted task, which the job must neither run nor reschedule.
            var deleted = Task(fee, IntervalType.Day, DateTime.Today.AddDays(-3), true);

            Fire<ScheduledTasksExecutorJob>();

            Assert.Empty(layer.Repositories.ServiceRequest.GetAll());
            Assert.Equal(DateTime.Today.AddDays(4), layer.Repositories.ScheduledTask.GetById(failed.Id).NextExecution);
            Assert.Equal(DateTime.Today.AddDays(2), layer.Repositories.ScheduledTask.GetById(notDue.Id).NextExecution);
            // GetAll(true) returns the deleted task as well, so its unchanged date can be read.
            Assert.Equal(DateTime.Today.AddDays(-3), layer.Repositories.ScheduledTask.GetAll(true).Single(t => t.Id == deleted.Id).NextExecution);
        }

        [Fact]
        public void UpdateAccessorsActivityStatusJob_ActivatesAndBlocksDueAccessorsOnce()
        {
            var activation = TestData.Service(layer, "activation", group);
            var block = TestData.Service(layer, "block", group);
            Register(activation, block);
            // One day ago, so every date built from it is already due when the job runs.
            var past = DateTime.Now.AddDays(-1);
            var toActivate = Card("1", c => { c.Status = AccessorStatus.Inactive; c.ActivationDate = past; });
            var toBlock = Card("2", c => c.DeactivationDate = past);
            var notYet = Card("3", c => { c.Status = AccessorStatus.Inactive; c.ActivationDate = DateTime.Now.AddDays(1); });
            // Already active with a due activation date: no activation request is expected for it.
            var alreadyActive = Card("4", c => c.ActivationDate = past);
            // Both dates have passed, and deactivation is the later one, so the card ends blocked
            // and gets no activation request.
            var bothCame = Card("5", c => { c.ActivationDate = past.AddDays(-1); c.DeactivationDate = past; });

            // The second run must find nothing left to change; each Single below would fail on a
            // repeated request.
            Fire<UpdateAccessorsActivityStatusJob>();
            Fire<UpdateAccessorsActivityStatusJob>();

            var activationRequest = Assert.Single(Requests(activation));
            // Activation runs from the card to itself and is marked automatic, although the test
            // never set the flag.
            Assert.Equal(new object[] { toActivate.Id, toActivate.Id, true },
                         new object[] { activationRequest.Source.Id, activationRequest.Destination.Id, activationRequest.IsAutomatic });
            Assert.Equal(activationRequest.Time, Reload(toActivate).WhenActivated);
            Assert.Equal(Sorted(new[] { toBlock.Id, bothCame.Id }), Sorted(Requests(block).Select(r => r.Destination.Id)));
            Assert.Equal(new[] { AccessorStatus.Active, AccessorStatus.Inactive, AccessorStatus.Inactive, AccessorStatus.Active, AccessorStatus.Inactive },
                         new[] { toActivate, toBlock, notYet, alreadyActive, bothCame }.Select(c => Reload(c).Status));
            Assert.Equal(Requests(block).Single(r => r.Destination.Id == toBlock.Id).Time, Reload(toBlock).WhenBlocked);
        }

        [Fact]
        public void UpdateAccessorsActivityStatusJob_WithoutRegisterLogsErrorAndChangesNothing()
        {
            var card = Card("1", c => { c.Status = AccessorStatus.Inactive; c.ActivationDate = DateTime.Now.AddDays(-1); });
            // The hierarchy the job's assembly logs to; a MemoryAppender on its root logger
            // captures the job's events.
            var logs = (Hierarchy)LogManager.GetRepository(typeof(UpdateAccessorsActivityStatusJob).Assembly);
            var configured = logs.Configured;
            var log = new MemoryAppender();
            logs.Root.AddAppender(log);
            // log4net's hierarchy treats every level as disabled until Configured is true, so no
            // event would reach the appender; both changes are undone in finally.
            logs.Configured = true;
            try
            {
                Fire<UpdateAccessorsActivityStatusJob>();
            }
            finally
            {
                logs.Root.RemoveAppender(log);
                logs.Configured = configured;
            }

            // The missing SystemServicesRegister is reported only through the log; Fire returns
            // normally, so the job does not throw.
            Assert.Contains(log.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage == "ServiceRegister is not defined");
            Assert.Equal(AccessorStatus.Inactive, Reload(card).Status);
            Assert.Empty(layer.Repositories.ServiceRequest.GetAll());
        }

        [Fact]
        public void JobFactory_GivesJobsTheLayersCollaborators()
        {
            // Set on the factory before the job is created; the job must carry the value from
            // creation.
            layer.JobFactory.BatchProcessingSize = 7;

            var job = (UpdateAccessorsActivityStatusJob)NewJob<UpdateAccessorsActivityStatusJob>();

            // Assert.Same requires the very instances the layer holds, not equal copies.
            Assert.Same(layer.SessionManager, job.SessionManager);
            Assert.Same(layer.EntitiesManager, job.EntitiesManager);
            Assert.Same(layer.Repositories, job.Repositories);
            Assert.Same(layer.PosController, job.PosController);
            Assert.Equal(7, job.BatchProcessingSize);
        }
    }
}
