/*
 * Runs one service for many cards in blocks, each block in a single transaction. If a block fails,
 * it retries that block card by card with one transaction each, logging per-card failures so that
 * one bad card does not stop the rest. The ServiceRequestContext instance is flagged automatic
 * while a service runs and is reset afterwards. Callers set Value, which is passed to every
 * ProcessService call, before calling ExecuteService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Brarovo.Card.Common;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Presentation.Controller;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public class BulkServiceExecutor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BulkServiceExecutor));

        private readonly EntitiesManager entitiesManager;
        private readonly POSController posController;

        private readonly IEnumerable<Guid> cardIds;
        private readonly Guid? destinationId;
        private readonly Guid serviceId;
        private readonly int batchSize;

        public decimal Value { get; set; }

        public BulkServiceExecutor(EntitiesManager entitiesManager,
                                   Guid serviceId, IEnumerable<Guid> cardIds, Guid? destinationId,
                                   POSController posController, int batchSize)
        {
            this.entitiesManager = entitiesManager;
            this.serviceId = serviceId;
            this.cardIds = cardIds;
            this.destinationId = destinationId;
            this.posController = posController;
            // A non-positive batch size means everything is processed in one block. For example,
            // batchSize 0 with 250 cards becomes 250.
            this.batchSize = batchSize > 0 ? batchSize : cardIds.Count();
        }

        public virtual void ExecuteService()
        {
            Util.RunByBlocks(cardIds, this.batchSize, guids =>
            {
                try
                {
                    ProcessBulk(guids);
                }
                catch (Exception ex)
                {
                    Log.Error("Error while bulk processing. Trying to process separately.", ex);
                    // The failed block's transaction has been left by RunTransacted, so the
                    // separate retry starts fresh per card. Cards processed before the failure in
                    // that block are attempted again.
                    ProcessSeparately(guids);
                }
            });
        }

        private void ProcessBulk(IEnumerable<Guid> cards)
        {
            entitiesManager.RunTransacted(() =>
            {
                var context = ServiceRequestContext.Instance;
                try
                {
                    context.IsAutomatic = true;
                    // All cards of the block are loaded with a single query rather than one lookup
                    // per id.
                    foreach (var card in entitiesManager.GetAllByIds<CardAccessor>(cards.ToArray()))
                    {
                        ExecuteServiceForCard(card);
                    }
                }
                finally
                {
                    // Resetting in finally stops a failure from leaving the shared context marked
                    // automatic for later requests.
                    context.IsAutomatic = false;
                }
            });
        }

        private void ProcessSeparately(IEnumerable<Guid> cards)
        {
            foreach (var cardId in cards)
            {
                var context = ServiceRequestContext.Instance;
                try
                {
                    context.IsAutomatic = true;
                    var srcCardId = cardId;
                    // The copy in srcCardId gives the lambda its own variable for this card's id.
                    entitiesManager.RunTransacted(() => ExecuteServiceForCardId(srcCardId));
                }
                catch (Exception e)
                {
                    Log.Error("Cannot process operation [" + serviceId + "] for card [" + cardId + "]", e);
                }
                finally
                {
                    context.IsAutomatic = false;
                }
            }
        }

        private void ExecuteServiceForCardId(Guid srcCardId)
        {
            var card = entitiesManager.GetById<CardAccessor>(srcCardId);
            ExecuteServiceForCard(card);
        }

        private void ExecuteServiceForCard(CardAccessor card)
        {
            // Without a fixed destination, the card itself is the destination account. Destination
            // and service are loaded again for every card.
            var dst = entitiesManager.GetById<Accountable>(destinationId ?? card.Id);
            var service = entitiesManager.GetById<Service>(serviceId);

            posController.ProcessService(service, card, dst, Value);
        }
    }
}
