/*
 * Finds registered servers whose last contact has gone stale or has become recent again. Both
 * finders exclude deleted servers and add a raw SQL condition built by GetStatusCriterion. That
 * condition joins with OR one copy of a template for each date/flag column pair in
 * stateDateFlagProperties.
 */
using System.Collections.Generic;
using System.Text;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;

namespace Brarovo.Card.Hibernate.DAL
{
	public class RegisteredServerRepository : Repository<RegisteredServer>, IRegisteredServerRepository
	{
		/// <summary>
		/// Problem means the last contact is older than the delay and the error flag is null or 0.
		/// Recovered means the contact is within the delay and the flag is 1. datediff and getdate
		/// are SQL Server functions.
		/// </summary>
		private const string CHECK_SERVER_PROBLEM_QUERY = "({0} is not null and datediff(ss, {0}, getdate()) > {1} and ({2} is null or {2} = 0))";

		private const string CHECK_SERVER_RECOVERED_QUERY = "({0} is not null and datediff(ss, {0}, getdate()) <= {1} and ({2} = 1))";

		public RegisteredServerRepository(HibernateSessionManager sessionManager) : base(sessionManager) { }

		/// <summary>
		/// Получить неактивные серверы
		/// </summary>
		/// <param name="delayInSeconds">Задержка в секундах от последнего обнаружения</param>
		public virtual IList<RegisteredServer> GetProblemServers(long delayInSeconds)
		{
			IList<RegisteredServer> result = null;
			RunSafeTransacted(session =>
			{
				var criteria = session.CreateCriteria(typeof(RegisteredServer))
				                      .Add(GetDeletionCriterion(false))
				                      .Add(GetServerProblemCriterion(stateDateFlagProperties, delayInSeconds));
				result = criteria.List<RegisteredServer>();
			}, null, null);
			return result;
		}

		/// <summary>
		/// Получить восстановленные серверы
		/// </summary>
		/// <param name="delayInSeconds">Задержка в секундах от последнего обнаружения</param>
		public virtual IList<RegisteredServer> GetRecoveredServers(long delayInSeconds)
		{
			IList<RegisteredServer> result = null;
			RunSafeTransacted(session =>
			{
				var criteria = session.CreateCriteria(typeof(RegisteredServer))
				                      .Add(GetDeletionCriterion(false))
				                      .Add(GetServerRecoveredCriterion(stateDateFlagProperties, delayInSeconds));
				result = criteria.List<RegisteredServer>();
			}, null, null);
			return result;
		}

		protected virtual ICriterion GetServerProblemCriterion(IDictionary<string, string> dateFlag, long diff)
		{
			return GetStatusCriterion(CHECK_SERVER_PROBLEM_QUERY, diff, dateFlag);
		}

		protected virtual ICriterion GetServerRecoveredCriterion(IDictionary<string, string> dateFlag, long diff)
		{
			return GetStatusCriterion(CHECK_SERVER_RECOVERED_QUERY, diff, dateFlag);
		}

		protected virtual ICriterion GetStatusCriterion(string baseQuery, long diff, IDictionary<string, string> dateFlag)
		{
			var query = new StringBuilder("(");
			bool first = true;
			// Example: with the single pair and a delay of 300, the result is ((WhenLastConnected
			// is not null and datediff(ss, WhenLastConnected, getdate()) > 300 and
			// (ConnectionErrorEventCreated is null or ConnectionErrorEventCreated = 0))).
			foreach (var pair in dateFlag)
			{
				if (!first)
					query.Append(" or ");
				first = false;
				query.AppendFormat(baseQuery, pair.Key, diff, pair.Value);
			}
			query.Append(")");
			// The text is passed as raw SQL, so the keys and values must be column names, and the
			// delay is inlined as a number rather than bound.
			return Expression.Sql(new SqlString(query.ToString()));
		}

		private static readonly IDictionary<string, string> stateDateFlagProperties = new Dictionary<string, string> 
		{
			{"WhenLastConnected", "ConnectionErrorEventCreated"}
		};
	}
}
