/*
 * Reads clients through NHibernate: external ids of a client's active cards, light clients
 * subscribed to a notification interval, the set of active client codes, and a light list of all
 * clients with their organization. Each query runs in a RunSafeTransacted lambda that stores its
 * result in a local. The two row-based methods then turn object[] rows into partly filled Client
 * objects outside the transacted block, reading columns by fixed index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Brarovo.Card.Hibernate.Properties;
using log4net;

namespace Brarovo.Card.Hibernate.DAL
{
    public class ClientRepository : Repository<Client>, IClientRepository
    {
        public ClientRepository(HibernateSessionManager sessionManager) : base(sessionManager)
        {
        }

        #region Методы

        public IList<String> GetActiveCardsRelated(Client client)
        {
            IList<string> res = null;

            RunSafeTransacted(session =>
            {
                // Selects card accessors that pass the base deletion criterion and whose Owner is
                // this client, projected to ExternalId only.
                res = session.CreateCriteria(typeof(CardAccessor))
                .Add(GetDeletionCriterion())
                .Add(Restrictions.Eq("Owner", client))
                .SetProjection(Projections.Property("ExternalId")).List<string>();
            }, "Can't get cards for client {0}", "Невозможно получить карты для клиента {0}.", client);
            return res;
        }

        ///<summary>
        /// Поиск легких клиентов с заполнеными параметрами: Id, Name.,Code, EMail, указанным типом интервала рассылки.
        ///</summary>
        ///<returns>Список найденных клиентов</returns>
        public IList<Client> GetLightByNotificationPeriodType(IntervalType notificationPeriod)
        {
            var res = new List<Client>();

            IList rows = null;
            RunSafeTransacted(session =>
                {
                    // Columns come back as 0 Id, 1 Name, 2 EMail, 3 Code, matching the indexes
                    // read below. Only the client's deletion flag is checked, with null counted as
                    // not deleted.
                    rows = session.CreateQuery(@"
select distinct cl.Id, cl.Name, cl.EMail, cl.Code
from Client cl
join cl.NotificationPeriods np
where np = :NotificationPeriod
and (cl.IsDeleted <> 1 or cl.IsDeleted is null)
")
                        .SetEnum("NotificationPeriod", notificationPeriod)
                        .List();
                }, "Cannot get client by notification type {0}", null, notificationPeriod);
                
            if (rows == null) return res;

            foreach (var row in rows.Cast<object[]>())
            {
                // LegalPosition is not read from the query: every client here is built as
                // Individual, with the name from column 1 and null as the third constructor
                // argument.
                var client = new Client(LegalPosition.Individual, HibernateUtil.GetRowItem<String>(row, 1), null)
                {
                    Id = HibernateUtil.GetGuid(row, 0),
                    EMail = HibernateUtil.GetRowItem<string>(row, 2),
                    Code = HibernateUtil.GetRowItem<string>(row, 3)
                };
                res.Add(client);
            }
            return res;
        }

        ///<summary>
        /// Возвращает список кодов клиентов
        ///</summary>
        ///<returns>Список кодов клиентов</returns>
        public HashSet<string> GetClientCodes()
        {
            HashSet<string> res = null;
            
            RunSafeTransacted(session =>
            {
                // Duplicate codes collapse into a single set entry.
                var codes = session.CreateCriteria(typeof (Client))
                    .Add(GetDeletionCriterion())
                    .SetProjection(Projections.Property("Code")).List<string>();
                 if(codes != null)
                res = new HashSet<string>(codes);
            }, "Cannot get clients codes");
            // Returns an empty set instead of null when no list was assigned.
            return res ?? new HashSet<string>();
        }

        public override IList<Client> GetAllLight()
        {
            var result = new List<Client>();
            IList rows = null;
            RunSafeTransacted(session => 
            {
                // The left outer join to Organization keeps clients that have no organization. The
                // projected columns are 0 client id, 1 name, 2 legal position, 3 organization id,
                // 4 organization name.
                rows = session
                    .CreateCriteria(typeof(Client), "cl")
                    .CreateAlias("cl.Organization", "org", JoinType.LeftOuterJoin)
                    .Add(HibernateUtil.GetDeletionCriterion("cl"))
                    .Add(HibernateUtil.GetDeletionCriterion("org"))
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("cl.Id"))
                        .Add(Projections.Property("cl.Name"))
                        .Add(Projections.Property("cl.LegalPosition"))
                        .Add(Projections.Property("org.Id"))
                        .Add(Projections.Property("org.Name"))
                    ).List();
            }, "Cannot load all clients", "Невозможно получить список всех клиентов");
            
            if (rows == null) {
                return result;
            }

            foreach (var row in rows.Cast<object[]>()) {
                // Column 2 is cast directly to LegalPosition, so the projected value must already
                // be of that enum type.
                var client = new Client {
                    Id = HibernateUtil.GetGuid(row, 0),
                    Name = HibernateUtil.GetRowItem<String>(row, 1),
                    LegalPosition = (LegalPosition)row[2],
                };

                // The outer join gives a null organization id for a client without an
                // organization, and then Organization stays unset. Otherwise a stub with only the
                // id and name is attached.
                var organizationId = HibernateUtil.GetNullableGuid(row, 3);
                if (organizationId != null) {
                    client.Organization = new Organization {
                        Id = organizationId.Value,
                        Name = HibernateUtil.GetRowItem<String>(row, 4)
                    };
                }
                result.Add(client);
            }
            return result;
        }

        #endregion
    }
}
