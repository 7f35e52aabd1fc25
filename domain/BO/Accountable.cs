using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.BO
{
    /// <summary>
    /// A participant of services that holds accounts and counters: a card or an organization.
    /// </summary>
    public abstract class Accountable : BaseRevisionEntity, IExternal
    {
        protected Accountable()
        {
            Accounts = new List<Account>();
            Counters = new List<Counter>();
        }

        public string ExternalId { get; set; }

        public IList<Account> Accounts { get; set; }

        public IList<Counter> Counters { get; set; }

        /// <summary>
        /// Accounts and counters are saved with their owner.
        /// </summary>
        public override void OnSave()
        {
            base.OnSave();
            foreach (var account in Accounts)
            {
                SaveWithOwner(account);
            }
            foreach (var counter in Counters)
            {
                SaveWithOwner(counter);
            }
        }

        /// <summary>
        /// A child saved by its owner's cascade: one already saved is stamped; a new one only gets
        /// its id, since the cascade inserts it only while it is not marked saved, and NHibernate
        /// takes the assigned id before the interceptor runs. A new child is marked (and its own
        /// children get their ids) as NHibernate inserts it, through BaseEntity's ILifecycle.OnSave.
        /// </summary>
        internal static void SaveWithOwner(BaseEntity child)
        {
            if (child.IsSaved())
            {
                child.OnSave();
                return;
            }
            child.GenerateIdIfEmpty();
        }
    }

    public class Organization : Accountable
    {
        public string Name { get; set; }
    }

    public class Accessor : Accountable
    {
        public AccessorGroup Group { get; set; }

        public AccessorStatus Status { get; set; }

        public DateTime? ActivationDate { get; set; }

        public DateTime? DeactivationDate { get; set; }

        public DateTime? WhenActivated { get; set; }

        public DateTime? WhenDeactivated { get; set; }

        public DateTime? WhenBlocked { get; set; }

        public DateTime? WhenUnBlocked { get; set; }

        public DateTime CreationDate { get; set; }

        public override void OnCreate()
        {
            base.OnCreate();
            if (CreationDate == DateTime.MinValue)
            {
                CreationDate = DateTime.Now;
            }
        }
    }

    public class CardAccessor : Accessor
    {
        public string Number { get; set; }

        public Client Owner { get; set; }

        public ActivityStatus Activity { get; set; }

        /// <summary>
        /// The owner, unless it is deleted.
        /// </summary>
        public Client GetActiveOwner()
        {
            return Owner != null && !Owner.IsDeleted ? Owner : null;
        }
    }

    public class Account : BaseRevisionEntity
    {
        public Account()
        {
            Counters = new List<Counter>();
        }

        public AccountType AccountType { get; set; }

        public IList<Counter> Counters { get; set; }

        public override void OnSave()
        {
            base.OnSave();
            foreach (var counter in Counters)
            {
                Accountable.SaveWithOwner(counter);
            }
        }
    }

    public class Counter : BaseRevisionEntity
    {
        public CounterType CounterType { get; set; }

        /// <summary>
        /// The counter's code; a text counter holds its text here.
        /// </summary>
        public string Code { get; set; }

        public decimal DefaultValue { get; set; }

        public decimal Value { get; set; }

        public DateTime? ExpireDate { get; set; }

        public bool? IsActive { get; set; }

        public decimal? MinLimit { get; set; }

        public decimal? MaxLimit { get; set; }
    }
}
