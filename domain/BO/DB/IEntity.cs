using System;

namespace Brarovo.Card.Domain.BO.DB
{
    public interface IEntity
    {
        Guid Id { get; }

        bool IsDeleted { get; }

        void GenerateIdIfEmpty();

        /// <summary>
        /// Called once, before a new entity is first saved.
        /// </summary>
        void OnCreate();

        /// <summary>
        /// Called before every save or update.
        /// </summary>
        void OnSave();

        /// <summary>
        /// True once the entity was saved or loaded, so it is no longer transient.
        /// </summary>
        bool IsSaved();
    }

    public interface IRevisionEntity : IEntity
    {
        long Revision { get; }
    }

    public interface IExternal : IEntity
    {
        string ExternalId { get; }
    }
}
