/*
 * Hooks NHibernate session events so entities come back from the database wired up and are stamped
 * when saved. Loaded entities receive the entities manager and, if observable, the listener list.
 * On a card server, saved entities get the revision held by EntitiesUpdateContext, which the
 * transaction hooks open and release.
 */
using System.Collections.Generic;
using log4net;
using NHibernate;
using NHibernate.Type;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Hibernate.DAL
{
	public class EntitiesInterceptor : EmptyInterceptor
	{
		protected EntitiesManager entitiesManager;

		protected IList<IServiceListener> serviceListeners;

		public override bool? IsTransient(object entity)
		{
			// A non-null answer overrides NHibernate's own unsaved-value check, so the choice
			// between save and update follows IsSaved.
			return !((BaseEntity)entity).IsSaved();
		}

		public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			BaseEntity be = (BaseEntity)entity;
			be.OnLoad();
			be.EntitiesManager = entitiesManager;
			IServiceEventsObservable observable = entity as IServiceEventsObservable;
			if (observable != null)
			{
				observable.Listeners = serviceListeners;
			}
			// False tells NHibernate the state array was left unchanged.
			return false;
		}

		public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			((IEntity)entity).GenerateIdIfEmpty();

			if (entitiesManager.ServerType != ServerType.CardServer)
				return false;

			BaseRevisionEntity revisionEntity = entity as BaseRevisionEntity;
			if (revisionEntity == null)
				return false;

			// The revision goes into state rather than into the entity, because returning true
			// makes NHibernate persist the state array.
			int index = System.Array.IndexOf(propertyNames, "Revision");
			if (index >= 0)
				state[index] = EntitiesUpdateContext.Instance.Revision;
			return true;
		}

		public override void AfterTransactionBegin(ITransaction tx)
		{
			if (entitiesManager.ServerType != ServerType.CardServer)
				return;

			EntitiesUpdateContext.InitNewRevision(tx);
		}

		public override void AfterTransactionCompletion(ITransaction tx)
		{
			if (entitiesManager.ServerType != ServerType.CardServer)
				return;

			EntitiesUpdateContext.ReleaseRevision(tx);
		}
	}
}
