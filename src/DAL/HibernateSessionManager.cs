/*
 * Runs NHibernate work inside Spring-managed transactions. Each transacted entry point ends in
 * TransactionTemplate.Execute wrapping HibernateTemplate.Execute, so the delegate receives the
 * session bound to that transaction. CallInNewTransaction swaps in a RequiresNew template, and the
 * update and max-revision helpers build on RunTransacted.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;
using Spring.Data.NHibernate;
using Spring.Data.NHibernate.Generic;
using Spring.Transaction;
using Spring.Transaction.Support;

namespace Brarovo.Card.Hibernate.DAL
{
	public class HibernateSessionManager : ISessionManager
	{
		protected virtual HibernateTemplate HibernateTemplate { get; set; }

		protected virtual TransactionTemplate TransactionTemplate { get; set; }

		public virtual int MaxBlockSize { get; set; }

		public ISessionFactory SessionFactory
		{
			get { return HibernateTemplate.SessionFactory; }
		}

		public IStatelessSession GetStatelessSession()
		{
			return SessionFactory.OpenStatelessSession();
		}

		public void RunTransacted(Action<ISession> action)
		{
			// The inner callback must return a value, so the action is wrapped to return true and
			// that result is discarded.
			TransactionTemplate.Execute(status =>
				HibernateTemplate.Execute<bool>(session =>
				{
					action(session);
					return true;
				}));
		}

		public TResult CallTransacted<TResult>(Func<ISession, TResult> action)
		{
			return CallTransacted(TransactionTemplate, action);
		}

		private TResult CallTransacted<TResult>(TransactionTemplate transactionTemplate, Func<ISession, TResult> action)
		{
			// Execute returns object, hence the cast back to TResult.
			return (TResult) transactionTemplate.Execute(status => HibernateTemplate.Execute<TResult>(action.Invoke));
		}

		public TResult CallInNewTransaction<TResult>(Func<ISession, TResult> func)
		{
			// The new template shares the platform transaction manager, so only the propagation
			// differs: a surrounding transaction is suspended and this one commits or rolls back
			// on its own.
			var customTransactionTemplate = new TransactionTemplate(TransactionTemplate.PlatformTransactionManager)
			{
				// Транзакция запускается заново даже в случае, если был запрошен вызов RunInTransaction из другого транзакционного контекста.
				PropagationBehavior = TransactionPropagation.RequiresNew
			};

			return CallTransacted(customTransactionTemplate, func);
		}

		public virtual void ExecuteNativeUpdate(string query, params object[] parameters)
		{
			RunTransacted(session =>
				{
					var nativeQuery = session.CreateSQLQuery(query);
					// Values bind positionally from 0, so the placeholders in the SQL are matched
					// in order; a null array binds nothing.
					if (parameters != null)
					{
						for (var i = 0; i < parameters.Length; i++)
						{
							nativeQuery.SetParameter(i, parameters[i]);
						}
					}
					nativeQuery.ExecuteUpdate();
				});
		}


		public virtual void ExecuteUpdate(string queryString)
		{
			RunTransacted(session =>
			{
				var query = session.CreateQuery(queryString);
				query.ExecuteUpdate();
			});
		}

		public void RunTransacted(Action action)
		{
			RunTransacted(_ => action());
		}

		public TResult CallTransacted<TResult>(Func<TResult> action)
		{
			return CallTransacted(_ => action());
		}

		public long GetMaxRevision<T>() where T : class, IEntity
		{
			var maxRevision = 0L;

			RunTransacted((session) =>
							{
								var lst = session.CreateCriteria(typeof(T))
									.SetProjection(Projections.Max("Revision"))
									.List();

								// MAX over an empty table yields one null element, which the loop
								// skips, so 0 is returned. Example: stored revisions 3 and 7 give
								// [7L] and the result 7.
								if (lst == null || lst.Count == 0)
									return;

								foreach (var item in lst)
								{
									if (item != null && item is Int64)
									{
										long value = (long)item;

										if (value > maxRevision)
											maxRevision = value;
									}
								}


							});

			return maxRevision;
		}
	}
}
