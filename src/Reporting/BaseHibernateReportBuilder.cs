/*
 * Common base for the report builders. It runs a report action in a transaction from the injected
 * SessionManager and turns data access failures into DataAccessException.
 */
using System.Collections.Generic;

using NHibernate;

using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Exceptions;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract class BaseHibernateReportBuilder
    {
        public virtual ISessionManager SessionManager { get; set; }

        /// <summary>
        /// Only HibernateException and OutOfMemoryException are wrapped, each with an English and a
        /// Russian message. Other exceptions pass through unchanged.
        /// </summary>
        protected virtual void ExecuteReport( System.Action<ISession> action )
        {
            try
            {
                SessionManager.RunTransacted( action );
            }
            catch ( HibernateException e )
            {
                throw new DataAccessException( "Can't build report.", "Невозможно построить отчет.", e );
            }
            catch ( System.OutOfMemoryException e )
            {
                throw new DataAccessException( "Can't build report.", "Невозможно построить отчет. Недостаточно памяти.", e );
            }
        }

        /// <summary>
        /// A null or empty source leaves destination unchanged.
        /// </summary>
        protected virtual void AddItems<T>( List<T> destination, ICollection<T> source )
        {
            if ( ( source != null ) && ( source.Count > 0 ) )
            {
                destination.AddRange( source );
            }
        }
    }
}
