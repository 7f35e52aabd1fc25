/*
 * Runs all due, non-deleted scheduled tasks. It reads every due task and its target card ids in
 * one transaction, then executes each task through BulkServiceExecutor outside that transaction.
 * After each task, whether it succeeded or not, the task's next execution time is advanced in its
 * own transaction. As an IStatefulJob, Quartz does not run instances of this job concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using Quartz;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public class ScheduledTasksExecutorJob : AbstractServiceExecutorJob, IStatefulJob
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ScheduledTasksExecutorJob));

        private class TaskInfo
        {
            public Guid TaskId { get; set; }
            public Guid GroupId { get; set; }
            public Guid ServiceId { get; set; }
            public Guid? OrganizationId { get; set; }
            public decimal Value { get; set; }
            public ICollection<Guid> CardIds { get; set; }
        }

        /// <summary>
        /// These indexes follow the column order of the select in GetTaskInfos and must change
        /// together with it.
        /// </summary>
        private const int TaskIdIdx = 0;
        private const int OrganizationIdIdx = 1;
        private const int ServiceIdIdx = 2;
        private const int GroupIdIdx = 3;
        private const int ValueIdx = 4;

        public override void Execute(JobExecutionContext context)
        {
            List<TaskInfo> tasks = null;
            SessionManager.RunTransacted(session =>
            {
                tasks = GetTaskInfos(session);
            });

            // Tasks are collected first so that the long-running service execution does not happen
            // inside the reading transaction.
            foreach (var task in tasks)
            {
                ExecuteTask(task);
            }
        }

        private void ExecuteTask(TaskInfo task)
        {
            Log.DebugFormat("Processing ScheduledTask [{0}]", task.TaskId);
            // OrganizationId becomes the destination, so tasks without an organization send the
            // service to each card itself.
            var bulkExec = new BulkServiceExecutor(EntitiesManager, task.ServiceId, task.CardIds, task.OrganizationId, PosController, BatchProcessingSize)
            {
                Value = task.Value
            };
            try
            {
                bulkExec.ExecuteService();
            }
            finally
            {
                // The next execution is advanced even if the bulk run throws, so a failing task is
                // not retried on the next trigger. An error while advancing is only logged.
                try
                {
                    UpdateScheduledTask(task.TaskId);
                }
                catch (Exception ex)
                {
                    Log.Error("Error while updating ScheduledTask", ex);
                }
            }
            Log.DebugFormat("ScheduledTask [{0}] processed", task.TaskId);
        }

        private static List<TaskInfo> GetTaskInfos(ISession session)
        {
            var results = new List<TaskInfo>();

            // Due means NextExecution is at or before the database server's current time
            // (getdate()).
            var query = session.CreateQuery(
                "select st.Id, st.Organization.Id, st.Service.Id, st.Group.Id, st.Value " +
                "from ScheduledTask st " +
                "where st.NextExecution <= getdate() " +
                " and " + HibernateUtil.GetDeletionStringFilter("st", false));
            var rows = query.List();
            foreach (object[] row in rows)
            {
                var result = new TaskInfo
                     {
                         GroupId = HibernateUtil.GetGuid(row, GroupIdIdx),
                         TaskId = HibernateUtil.GetGuid(row, TaskIdIdx),
                         OrganizationId = HibernateUtil.GetNullableGuid(row, OrganizationIdIdx),
                         ServiceId = HibernateUtil.GetGuid(row, ServiceIdIdx),
                         Value = HibernateUtil.GetDecimal(row, ValueIdx)
                     };

                Log.DebugFormat("Getting cards for ScheduledTask [{0}]", result.TaskId);

                // One extra query per task selects the ids of non-deleted cards in the task's
                // group whose Activity is Registered.
                var accIdsQuery = session.CreateQuery(
                    "select card.Id from CardAccessor card " +
                    "where card.Group.Id = :GroupId and card.Activity = :Activity " +
                    "and " + HibernateUtil.GetDeletionStringFilter("card", false))
                    .SetGuid("GroupId", result.GroupId)
                    .SetInt32("Activity", (Int32)CardAccessorActivity.Registered);
                var accIds = accIdsQuery.List<Guid>();
                result.CardIds = accIds;
                results.Add(result);
                Log.DebugFormat("Cards ({0}) retrieved for ScheduledTask [{1}] processed", accIds.Count, result.TaskId);
            }

            return results;
        }

        private void UpdateScheduledTask(Guid id)
        {
            EntitiesManager.RunTransacted(() =>
                            {
                                var scheduledTask = EntitiesManager.GetById<ScheduledTask>(id);
                                scheduledTask.UpdateNextExecution();
                                EntitiesManager.SaveOrUpdate(scheduledTask);
                            });
        }
    }
}
