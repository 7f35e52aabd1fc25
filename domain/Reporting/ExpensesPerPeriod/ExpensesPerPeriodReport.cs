/*
 * Period expense report with service and organization filters, a deleted-cards switch and an
 * overall Total.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.ExpensesPerPeriod
{
    public class ExpensesPerPeriodReport : BasePeriodReport<ExpensesPerPeriodItem>
    {
        public ICollection<Guid> ServicesFilter { get; set; }

        public ICollection<Guid> OrganizationsFilter { get; set; }

        public bool IncludeDeletedCards { get; set; }

        public decimal Total { get; set; }
    }
}
