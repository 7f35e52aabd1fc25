/*
 * Base usage row keyed by card, service and counteragent, with the card's group, activity,
 * deletion flag and a total value. The summary item adds a usage count and the detailed item adds
 * per-request fields.
 */
using System;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public abstract class AbstractCardUsageItem
    {
        public Guid CardId { get; set; }

        public string CardExternalId { get; set; }

        public string CardNumber { get; set; }

        public ActivityStatus CardActivityStatus { get; set; }

        public Guid CardGroupId { get; set; }

        public string CardGroupName { get; set; }

        public Guid ServiceId { get; set; }

        public string ServiceName { get; set; }

        public Guid CounteragentId { get; set; }

        public string CounteragentName { get; set; }

        public bool IsCardDeleted { get; set; }

        public decimal TotalValue { get; set; }
    }
}
