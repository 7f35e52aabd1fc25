using System;
using NHibernate;
using NHibernate.Classic;

namespace Brarovo.Card.Domain.BO.DB
{
    public abstract class BaseEntity : IEntity, ILifecycle
    {
        private bool saved;

        public Guid Id { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? WhenDeleted { get; set; }

        /// <summary>
        /// Set on load by the entities interceptor; new entities use EntitiesManager.Default.
        /// </summary>
        public EntitiesManager EntitiesManager { get; set; }

        public void GenerateIdIfEmpty()
        {
            if (Id == Guid.Empty)
            {
                Id = Guid.NewGuid();
            }
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnSave()
        {
            saved = true;
        }

        public void OnLoad()
        {
            saved = true;
        }

        public bool IsSaved()
        {
            return saved;
        }

        /// <summary>
        /// NHibernate calls this as it inserts the entity, also for a child its owner's cascade
        /// inserts, so that child is saved (and stamped) from then on.
        /// </summary>
        LifecycleVeto ILifecycle.OnSave(ISession session)
        {
            OnSave();
            return LifecycleVeto.NoVeto;
        }

        LifecycleVeto ILifecycle.OnUpdate(ISession session)
        {
            return LifecycleVeto.NoVeto;
        }

        LifecycleVeto ILifecycle.OnDelete(ISession session)
        {
            return LifecycleVeto.NoVeto;
        }

        void ILifecycle.OnLoad(ISession session, object id)
        {
        }

        public void SaveOrUpdate()
        {
            (EntitiesManager ?? EntitiesManager.Default).SaveOrUpdate(this);
        }

        public override string ToString()
        {
            return GetType().Name + " " + Id;
        }
    }

    /// <summary>
    /// An entity stamped with the revision of the transaction that saved it last.
    /// </summary>
    public abstract class BaseRevisionEntity : BaseEntity, IRevisionEntity
    {
        public long Revision { get; set; }

        /// <summary>
        /// Takes the revision of the current transaction, when one is open (card server only), so
        /// updates are stamped as inserts are.
        /// </summary>
        public override void OnSave()
        {
            base.OnSave();
            var revision = EntitiesUpdateContext.Instance.Revision;
            if (revision > 0)
            {
                Revision = revision;
            }
        }
    }
}
