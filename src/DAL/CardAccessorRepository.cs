/*
 * Loads card accessors through NHibernate: one card by number, with uniqueness enforced; card ids
 * for clients subscribed to a notification interval; cards for a set of client codes, queried in
 * blocks; and a light list of all cards built from raw result rows. Queries run inside
 * RunSafeTransacted lambdas that write into locals declared before the call. The light list is
 * built after the transacted block has finished.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Exceptions;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.DAL
{
    public class CardAccessorRepository : Repository<CardAccessor>, ICardAccessorRepository
    {
        #region Ctor

        public CardAccessorRepository(HibernateSessionManager sessionManager) : base(sessionManager) {}
        #endregion

        #region ICardAccessorRepository Members

        public CardAccessor GetUniqueByNumber(string number)
        {
            CardAccessor card = null;
            RunSafeTransacted(session =>
                {
                    try
                    {
                        // Matches the exact Number among cards that pass the base deletion
                        // criterion. UniqueResult returns null when nothing matches and throws
                        // NonUniqueResultException when more than one card matches.
                        ICriteria criteria = session.CreateCriteria(typeof(CardAccessor))
                            .Add(Restrictions.Eq("Number", number))
                            .Add(GetDeletionCriterion());
                        card = criteria.UniqueResult<CardAccessor>();
                    }
                    catch (NonUniqueResultException ex)
                    {
                        // A duplicate number becomes a BusinessProcessException with English and
                        // Russian texts, keeping the NHibernate exception as the inner exception.
                        throw new BusinessProcessException(string.Format("Number {0} not unique.", number), 
                            string.Format("Номер {0} не уникален", number), ex);
                    }
                }, "Can't get accessor by number {0}.", "Невозможно получить карту {0}.", number);
            
            // Runs after the transacted block. A null card is passed to ValidateEntityFound
            // together with the not-found texts and the number.
            ValidateEntityFound(card, "Card with number {0} not found", "Карта с номером {0} не найдена", number);
            return card;
        }

        public IList<Guid> GetCardIdsByClientIntervalType(IntervalType intervalType)
        {
            var res = new List<Guid>();
            RunSafeTransacted(session =>
            {
                // HibernateUtil.And fills {0} with the deletion filters for the card alias ca and
                // the client alias cl. The distinct keeps one id per card.
                var rows = session.CreateQuery(
                    String.Format(@"
select distinct ca.Id from CardAccessor ca
join ca.Owner cl
join cl.NotificationPeriods np
where np = :NotificationPeriod
{0}
",
                    HibernateUtil.And(false, HibernateUtil.GetDeletionStringFilter("ca"), HibernateUtil.GetDeletionStringFilter("cl"))))
                    .SetEnum("NotificationPeriod", intervalType)
                    .List<Guid>();
                // res is created up front, so the method returns an empty list rather than null
                // when nothing matches.
                if (rows != null && rows.Count > 0)
                res.AddRange(rows);
            }, "Can't get cards by client interval type {0}.", "Невозможно получить карты по типу интервала {0}.",
                intervalType);

            return res;
        }

        ///<summary>
        /// Получить список карт лояльности клиентов
        ///</summary>
        ///<param name="clientCodes"> Список кодов клиентов </param>
        ///<returns> Список карт лояльности клиентов </returns>
        public IList<CardAccessor> GetCardsByClientCodes(ICollection<string> clientCodes)
        {
            var res = new List<CardAccessor>();
            RunSafeTransacted(session =>
            {
                // The codes go to RunWithSessionByBlocks together with
                // SessionManager.MaxBlockSize. Each callback receives one collection of codes for
                // the IN parameter list, and the cards from every call are appended to res. Only
                // an English error text is passed here.
                HibernateUtil.RunWithSessionByBlocks(clientCodes, SessionManager.MaxBlockSize, session, (s, codes) =>
                {
                    var clientCards = session.CreateQuery(@"
select distinct ca from CardAccessor ca
join ca.Owner cl
where
(ca.IsDeleted is null or ca.IsDeleted = 0) and
cl.Code in (:ClientCodes)
")
                        .SetParameterList("ClientCodes", codes.ToArray())
                        .List<CardAccessor>();

                    res.AddRange(clientCards);
                });
            },
            "Cannot get cards by client codes");
            return res;
        }

        #endregion

        public override IList<CardAccessor> GetAllLight()
        {
            var result = new List<CardAccessor>();
            IList rows = null;

            RunSafeTransacted(session =>
            {
                // The resource query's column order must match the indexes read below: 0 card id,
                // 1 number, 2 external id, 3 activity, 4 and 5 group id and name, 6 and 7 owner id
                // and name, 8 creation date.
                rows = session.CreateQuery(Resources.SimplifiedCardsQuery)
                    .List();
            }, "Cannot load all cards", "Невозможно получить список всех карт");

            if (rows == null) return result;

            foreach (var row in rows.Cast<object[]>()) {
                // A null creation date becomes DateTime.MinValue. The group carries only its id
                // and name, with Template left null.
                var card = new CardAccessor{
                    Id = HibernateUtil.GetGuid(row, 0),
                    Number = HibernateUtil.GetRowItem<String> (row, 1),
                    ExternalId = HibernateUtil.GetRowItem<String> (row, 2),
                    Activity = (ActivityStatus)row[3],
                    CreationDate = HibernateUtil.GetNullableDateTime(row, 8) ?? DateTime.MinValue,
                    Group = new AccessorGroup {
                        Id = HibernateUtil.GetGuid(row,4),
                        Name = HibernateUtil.GetRowItem<String>(row,5),
                        Template = null
                    }
                };

                // Owner is set only when column 6 is not null, so cards without a client keep the
                // Owner the object initializer leaves.
                Guid? clientId = HibernateUtil.GetNullableGuid(row, 6);
                if (clientId.HasValue) {
                    card.Owner = new Client {
                        Id = clientId.Value,
                        Name = HibernateUtil.GetRowItem<String>(row, 7),
                    };
                }
                result.Add(card);
            }
            return result;
        }
    }
}
