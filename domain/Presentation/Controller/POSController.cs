/*
 * Turns a service applied to a card into a stored ServiceRequest that is already completed. It
 * checks the participants first. Then, in a single transacted call, it may flip the status of the
 * destination accessor according to the SystemServicesRegister singleton, and it adds the request.
 */
using System;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Exceptions;

namespace Brarovo.Card.Presentation.Controller
{
    /// <summary>
    /// Applies services to cards: the one place a service request is made.
    /// </summary>
    public class POSController
    {
        private readonly EntitiesManager entitiesManager;

        public POSController(EntitiesManager entitiesManager)
        {
            this.entitiesManager = entitiesManager;
        }

        /// <summary>
        /// Records a completed request of the service from the card to the destination. The system
        /// activation service makes an inactive destination accessor active, the system block
        /// service makes an active one inactive.
        /// </summary>
        public ServiceRequest ProcessService(Service service, CardAccessor card, Accountable destination, decimal value)
        {
            // The check runs before any object is built or any transaction starts, so an
            // unacceptable pair stores nothing; the exception carries two formatted messages.
            if (!service.IsAcceptableParticipants(card, destination))
            {
                throw new BusinessProcessException(
                    string.Format("Service {0} does not accept {1} and {2}.", service.Name, card, destination),
                    string.Format("Операция {0} недоступна для этих участников.", service.Name));
            }
            // Time is read once here and reused for WhenActivated or WhenBlocked, so the
            // accessor's stamp equals the request time.
            var request = new ServiceRequest
            {
                Service = service,
                Source = card,
                Destination = destination,
                Value = value,
                Time = DateTime.Now,
                Status = ServiceRequestStatus.Completed,
                IsAbortable = true,
                IsAutomatic = ServiceRequestContext.Instance.IsAutomatic
            };
            entitiesManager.RunTransacted(() =>
            {
                // Only an Accessor destination can change status; any other Accountable, or a
                // missing register, just gets the request recorded.
                var accessor = destination as Accessor;
                var register = entitiesManager.GetSingleton<SystemServicesRegister>();
                if (accessor != null && register != null)
                {
                    // The status must match, so activating an accessor that is already active
                    // changes nothing. If one service were both the activation and the block
                    // service, an inactive accessor would be activated and an active one blocked.
                    if (IsService(register.SystemActivationService, service) && accessor.Status == AccessorStatus.Inactive)
                    {
                        accessor.Status = AccessorStatus.Active;
                        accessor.WhenActivated = request.Time;
                        entitiesManager.GetRepository<Accessor>().Update(accessor);
                    }
                    else if (IsService(register.SystemBlockService, service) && accessor.Status == AccessorStatus.Active)
                    {
                        accessor.Status = AccessorStatus.Inactive;
                        accessor.WhenBlocked = request.Time;
                        entitiesManager.GetRepository<Accessor>().Update(accessor);
                    }
                }
                entitiesManager.GetRepository<ServiceRequest>().Add(request);
            });
            return request;
        }

        /// <summary>
        /// Compares by Id; a null system service never matches.
        /// </summary>
        private static bool IsService(Service systemService, Service service)
        {
            return systemService != null && systemService.Id == service.Id;
        }
    }
}
