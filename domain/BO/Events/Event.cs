/*
 * Stored event record that refers to its card, organization and source instance by nullable Guid
 * rather than by entity.
 */
using System;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.BO.Events
{
    public class Event : BaseEntity
    {
        public Guid? Card { get; set; }

        public Guid? Organization { get; set; }

        public Guid? InstanceId { get; set; }

        public string Comment { get; set; }

        public string EventTypeCode { get; set; }

        public DateTime Date { get; set; }
    }
}
