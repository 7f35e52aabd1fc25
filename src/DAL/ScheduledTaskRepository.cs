/*
 * Data access for scheduled tasks: a static helper counts how many non-deleted tasks point at a
 * given entity through a named association, and a list method loads every non-deleted task as a
 * lightweight object. The static helper takes the caller's open session, so other repositories
 * (the service repository below) can run it inside their own transaction. The list method asks for
 * a flat projection of ids, names and interval data, then rebuilds each task from those columns by
 * position.
 */
using System.Collections;
using System.Collections.Generic;

using NHibernate;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;

namespace Brarovo.Card.Hibernate.DAL
{
	public class ScheduledTaskRepository : Repository<ScheduledTask>, IScheduledTaskRepository
	{
		public ScheduledTaskRepository(HibernateSessionManager sessionManager)
			: base(sessionManager)
		{ }

		/// <summary>
		/// The association name is spliced into the query and also names the parameter; for example
		/// "Service" gives "t.Service.Id = :ServiceId". The deletion filter from HibernateUtil is
		/// added for alias t, and any count above zero yields true.
		/// </summary>
		public static bool IsInActiveScheduledTasks(ISession session, IEntity entity, string propertyName)
		{
			var propertyIdName = propertyName + "Id";
            var objectsCount = session
                .CreateQuery("select count(t.Id) from ScheduledTask t "
                        + "where t." + propertyName + ".Id = :" + propertyIdName + " and " + HibernateUtil.GetDeletionStringFilter("t", bypassFilter: false))
                .SetGuid(propertyIdName, entity.Id)
                .UniqueResult<long>();
		    return objectsCount > 0;
		}

	    public override IList<ScheduledTask> GetAllLight()
	    {
	        var result = new List<ScheduledTask>();

	        IList rows = null;
	        // Left joins keep tasks that have no group, service or organization; their columns
	        // come back null.
	        RunSafeTransacted(session => 
	        {
	            rows = session
	                .CreateQuery(@"select t.Id, g.Id, g.Name, s.Id, s.Name, o.Id, o.Name, t.IntervalType, t.Value
from ScheduledTask t
left join t.Group g
left join t.Service s
left join t.Organization o
where " + HibernateUtil.GetDeletionStringFilter("t", bypassFilter: false))
	                .List();
            }, "Cannot load scheduled tasks cards", "Невозможно получить список всех расписаний");
	        // If the delegate never assigned rows, an empty list is returned instead of iterating
	        // null.
	        if (rows == null) return result;

	        // Column positions follow the select list: 0 task id, 1-2 group, 3-4 service, 5-6
	        // organization, 7 interval type, 8 value.
	        foreach (object[] row in rows)
	        {
	            var scheduledTask = new ScheduledTask
	            {
	                Id = HibernateUtil.GetGuid(row, 0),
	                IntervalType = (IntervalType)row[7],
	                Value = HibernateUtil.GetDecimal(row, 8)
	            };
	            var groupId = HibernateUtil.GetNullableGuid(row, 1);
	            // A null id from a left join means no related row, so the reference stays unset;
	            // when an id is present, only its Id and Name are filled.
	            if (groupId.HasValue)
	            {
	                var group = new AccessorGroup
	                {
	                    Id = groupId.Value,
	                    Name = HibernateUtil.GetRowItem<string>(row, 2),
	                    Template = null
	                };

	                scheduledTask.Group = group;
	            }

	            var serviceId = HibernateUtil.GetNullableGuid(row, 3);
	            if (serviceId.HasValue)
	            {
	                var service = new Service()
	                {
	                    Id = serviceId.Value,
	                    Name = HibernateUtil.GetRowItem<string>(row, 4)
	                };

	                scheduledTask.Service = service;
	            }

	            var organizationId = HibernateUtil.GetNullableGuid(row, 5);
	            if (organizationId.HasValue)
	            {
	                var organization = new Organization
	                {
	                    Id = organizationId.Value,
	                    Name = HibernateUtil.GetRowItem<string>(row, 6)
	                };

	                scheduledTask.Organization = organization;
	            }
	            result.Add(scheduledTask);
	        }
	        return result;
	    }
	}
}
