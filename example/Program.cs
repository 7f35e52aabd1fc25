/*
 * Works as a one-shot console check. Without CARD_DB it exits with 2. Otherwise it prepares the
 * schema, inserts one organization, accessor group, service, two cards and one scheduled task,
 * prints what the repositories return for them, runs the job and prints the matching service
 * requests, then exits with 0. Every name and external id carries an HHmmss suffix, so rows left
 * by earlier runs against the same database can be told apart and filtered out by id.
 */
using System;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate;
using Brarovo.Card.Hibernate.PeriodicalTasks;
using Quartz;
using Quartz.Spi;

namespace Brarovo.Card.Example
{
    /// <summary>
    /// The host's part: builds the data layer on CARD_DB, stores a few entities, reads them back,
    /// and fires the scheduled tasks job once the way Quartz does.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var connectionString = Environment.GetEnvironmentVariable("CARD_DB");
            if (string.IsNullOrEmpty(connectionString))
            {
                Console.Error.WriteLine("Set CARD_DB to a connection string (stubs/SqlServer/start-postgres prints one).");
                return 2;
            }
            var layer = new CardDataLayer(connectionString);
            // This must run before any repository call, because a fresh database has no tables
            // yet.
            layer.CreateSchema();
            var repositories = layer.Repositories;
            // At 14:03:27 the suffix is "140327", giving names such as "Cafe 140327" and card
            // numbers such as "1001-140327".
            var suffix = DateTime.Now.ToString("HHmmss");

            var organization = repositories.Organization.Add(new Organization { Name = "Cafe " + suffix, ExternalId = "org-" + suffix });
            var group = repositories.AccessorGroup.Add(new AccessorGroup { Name = "Guests " + suffix });
            var service = new Service { Name = "Bonus " + suffix, ExternalId = "bonus-" + suffix };
            service.SourceAccessorGroups.Add(group);
            service.DestinationOrganizations.Add(organization);
            repositories.Service.Add(service);
            foreach (var number in new[] { "1001", "1002" })
            {
                repositories.CardAccessor.Add(new CardAccessor
                {
                    Number = number + "-" + suffix,
                    ExternalId = "card-" + number + "-" + suffix,
                    Group = group,
                    Activity = ActivityStatus.Active,
                    Status = AccessorStatus.Active
                });
            }
            // NextExecution lies one minute before now, so the task's next execution time has
            // already passed when the job runs below.
            repositories.ScheduledTask.Add(new ScheduledTask
            {
                Group = group,
                Service = service,
                Organization = organization,
                IntervalType = IntervalType.Day,
                Value = 5m,
                NextExecution = DateTime.Now.AddMinutes(-1)
            });

            Console.WriteLine("Organization: {0} ({1})", repositories.Organization.GetById(organization.Id).Name, organization.Id);
            Console.WriteLine("Accessor group: {0} ({1})", repositories.AccessorGroup.GetById(group.Id).Name, group.Id);
            Console.WriteLine("Service: {0} ({1})", repositories.Service.GetById(service.Id).Name, service.Id);
            // GetAllLight returns every card in the database, so only cards of the group created
            // in this run are printed.
            foreach (var card in repositories.CardAccessor.GetAllLight())
            {
                if (card.Group.Id == group.Id)
                {
                    Console.WriteLine("Card: {0} in {1} ({2})", card.Number, card.Group.Name, card.Id);
                }
            }

            // The job is built through the layer's JobFactory from a bare JobDetail naming the job
            // type, the way Quartz would build it, and then runs with an empty execution context.
            var job = layer.JobFactory.NewJob(new TriggerFiredBundle(new JobDetail(typeof(ScheduledTasksExecutorJob))));
            job.Execute(new JobExecutionContext());
            // The five-minute window covers the job run just made. Requests from other services or
            // earlier runs in the same window are skipped by service id.
            foreach (var request in repositories.ServiceRequest.GetByPeriod(DateTime.Now.AddMinutes(-5), DateTime.Now))
            {
                if (request.Service.Id == service.Id)
                {
                    Console.WriteLine("Operation: {0} {1} -> {2}, {3}, automatic: {4}", request.Service.Name,
                        HibernateUtil.GetName(request.Source), HibernateUtil.GetName(request.Destination), request.Value, request.IsAutomatic);
                }
            }
            return 0;
        }
    }
}
