/*
 * Repository for Accessor entities that adds nothing to the generic base and inherits all its
 * persistence and lookup operations.
 */
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using NHibernate;
using Brarovo.Card.Domain.Exceptions;

namespace Brarovo.Card.Hibernate.DAL
{
    public class AccessorRepository : Repository<Domain.BO.Accessor>, IAccessorRepository
    {
        public AccessorRepository(HibernateSessionManager sessionManager)
            : base(sessionManager)
        {
        }
    }
}
