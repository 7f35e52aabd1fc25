/*
 * Builds the per-operation card turnover report and gives each operation the card balance it
 * started from. FillReport runs inside ExecuteReport's session. Unless SkipBalanceBeforeOperation
 * is set, a first BuildReport pass over a clone sums every operation before DateFrom into one net
 * amount per card, and then the real pass yields one item per request. TryFillInitialBalances
 * walks each card's items in time order from that opening amount, and FilterItems then drops items
 * outside the service and organization filters; CalculateInitialBalances tells the overridden
 * hooks which pass is running.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardInfo;
using Brarovo.Card.Domain.Reporting.CardOperationTurnover;
using System.Collections;

namespace Brarovo.Card.Hibernate.Reporting {
	public class HibernateCardOperationTurnoverReportBuilder : AbstractCardTurnoverReport<CardOperationTurnoverReport, CardOperationTurnoverItem>, ICardOperationTurnoverReportBuilder {
		#region Fields

		/// <summary>
		/// Start of the opening-balance period; that pass covers everything from this date up to
		/// the report's DateFrom.
		/// </summary>
		private static readonly DateTime MinDateTime = new DateTime(1900, 1, 1);
		/// <summary>
		/// Net sum per card id from the opening pass, overwritten on every run and null when the
		/// balance pass is skipped; InitialBalances exposes it, so it reflects only the last report
		/// built by this instance.
		/// </summary>
		private Dictionary<Guid, decimal> _initialBalances;

        #endregion

		#region Public properties

		public ICollection<string> AdditionalFilters { get; set; }
		public Dictionary<Guid, decimal> InitialBalances { get { return _initialBalances; } }

		#endregion

        #region Public methods

        public void FillReport(CardOperationTurnoverReport report) {
			// Cleared here so the real pass keys items by request; only the clone made in
			// GetInitialBalances sets it.
			report.CalculateInitialBalances = false;
			Action<ISession> action = session => FillReport(report, session);
			ExecuteReport(action);
		}

		#endregion

        #region Private methods

        private void FillReport(CardOperationTurnoverReport report, ISession session) {
			_initialBalances = report.SkipBalanceBeforeOperation ? null : GetInitialBalances(report, session);
			BuildReport(report, session);
			// Balances are filled before FilterItems, so the running balance of a kept item still
			// includes operations that the service or organization filters later remove.
			TryFillInitialBalances(report, _initialBalances);
			FilterItems(report);
		}

		private Dictionary<Guid, decimal> GetInitialBalances(CardOperationTurnoverReport report, ISession session) {
			// Works on a clone so the caller's dates and flag stay intact; in this pass UpdateItem
			// keys by card id and CreateNewItem fills only group and card fields, giving one item
			// per card whose Sum is income minus expenses.
			CardOperationTurnoverReport initialReport = report.Clone();
			initialReport.CalculateInitialBalances = true;
			initialReport.DateTo = report.DateFrom;
			initialReport.DateFrom = MinDateTime;
			BuildReport(initialReport, session);
			return GetInitialBalances(initialReport);
		}

		private static void FilterItems(CardOperationTurnoverReport report) {
			if (IsCollectionNullOrEmpty(report.ServicesFilter) && IsCollectionNullOrEmpty(report.OrganizationsFilter))
				return;

			// В постройке отчёта есть ряд ограничений, из-за которых невозможно сразу настроить нужную фильтрацию в запросе.
			// Например, когда настроена фильтрация по сервису в строке SQL-запроса, часть возвращаемых значений может
			// быть неполной: некоторые возвраты, не привязанные к пополнениям, не попадут в выборку.
			// Поэтому мы отфильтровываем первоначальный список элементов отчёта уже в C#-коде.
			foreach (var item in new List<CardOperationTurnoverItem>(report.Items)) {
				// The loop runs over a copy of report.Items so that removing from the real
				// collection does not break the enumeration; an item goes if either filter is set
				// and leaves it out.
				if (IsServiceExcluded(report, item) || IsOrganizationExcluded(report, item))
					report.Items.Remove(item);
			}
		}

		private static bool IsCollectionNullOrEmpty<T>(ICollection<T> collection) {
			return collection == null || collection.Count == 0;
		}

		/// <summary>
		/// A null or empty filter excludes nothing; otherwise the item's id must be in the list.
		/// </summary>
		private static bool IsOrganizationExcluded(CardOperationTurnoverReport report, CardOperationTurnoverItem item) {
			return !IsCollectionNullOrEmpty(report.OrganizationsFilter) &&
			       !report.OrganizationsFilter.Contains(item.OrganizationId);
		}

		private static bool IsServiceExcluded(CardOperationTurnoverReport report, CardOperationTurnoverItem item) {
			return !IsCollectionNullOrEmpty(report.ServicesFilter) && !report.ServicesFilter.Contains(item.ServiceId);
		}

		private void TryFillInitialBalances(CardOperationTurnoverReport report, IDictionary<Guid, decimal> initial) {
			if (initial == null)
				return;

			var itemsByCard = GetItemsByCard(report);
			foreach (var byCard in itemsByCard) {
				var cardId = byCard.Key;
				decimal balance = initial.ContainsKey(cardId) ? initial[cardId] : 0;

				var values = byCard.Value;
				// Sorting reorders only this per-card list, not report.Items; List.Sort is not
				// stable, so items with equal Time may come in either order.
				values.Sort((x, y) => x.Time.CompareTo(y.Time));

				// Each item gets the balance before its own Sum is applied: opening 100 with sums
				// +50 then -30 gives 100 and 150, ending at 120.
				foreach (var item in values) {
					item.BalanceBeforeOperation = balance;
					balance += item.Sum;
				}
			}
		}

		private Dictionary<Guid, List<CardOperationTurnoverItem>> GetItemsByCard(CardOperationTurnoverReport report) {
			var itemsByCard = new Dictionary<Guid, List<CardOperationTurnoverItem>>();

			foreach (CardOperationTurnoverItem item in report.Items) {
				if (!itemsByCard.ContainsKey(item.CardId))
					itemsByCard.Add(item.CardId, new List<CardOperationTurnoverItem>());

				itemsByCard[item.CardId].Add(item);
			}
			return itemsByCard;
		}

		private Dictionary<Guid, decimal> GetInitialBalances(CardOperationTurnoverReport report) {
			var balancesByCard = new Dictionary<Guid, decimal>();
			foreach (CardOperationTurnoverItem item in report.Items) {
				// The opening pass keys items by card id, so each card normally appears once; a
				// repeated card id would keep the last Sum.
				balancesByCard[item.CardId] = item.Sum;
			}
			return balancesByCard;
		}

		protected override IDictionary<string, string> GetAdditionalGroupings(CardOperationTurnoverReport report) {
			// In the opening pass only card id, external id and deletion flag are grouped, so
			// amounts are not split by request, organization or service.
			if (report.CalculateInitialBalances)
				return new Dictionary<string, string> {
				                                              { CARD_ID, "a.Id" },
				                                              { CARD_EXTERNAL_ID, "a.ExternalId" },
				                                              { IS_CARD_DELETED, "card.IsDeleted" }
				                                      };
			return AllGroupings;
		}

		protected override string[] GetFilters(CardOperationTurnoverReport report) {
			// Deleted cards are excluded unless IncludeDeletedCards is set, in which case that
			// slot is an empty string; service and organization filters are left to FilterItems.
			var filters = new List<string> {
				                               report.IncludeDeletedCards ? "" : HibernateUtil.GetDeletionStringFilter("card", false),
				                               HibernateUtil.GetFilter(report.CardTypesFilter, AllAliases[GROUP_ID]),
				                               HibernateUtil.GetFilter(report.CardsFilter, AllAliases[CARD_ID])
			                               };
			if (AdditionalFilters != null && AdditionalFilters.Count > 0)
				filters.AddRange(AdditionalFilters);

			return filters.ToArray();
		}

		protected override CardOperationTurnoverItem UpdateItem(CardOperationTurnoverReport report,
		                                                        IDictionary row,
		                                                        IDictionary<object, CardOperationTurnoverItem> items,
		                                                        bool income) {
			// Opening-pass rows collapse per card and real-pass rows per request, so several rows
			// of one request add into one item.
			Guid itemKey = report.CalculateInitialBalances
				                 ? HibernateUtil.GetGuid(row, CARD_ID)
				                 : HibernateUtil.GetGuid(row, REQUEST_ID);
			CardOperationTurnoverItem item;
			if (items.ContainsKey(itemKey))
				item = items[itemKey];
			else {
				item = CreateNewItem(report, row);
				items.Add(itemKey, item);
			}

			decimal sum = HibernateUtil.GetDecimal(row, VALUE);
			// Income rows add and expense rows subtract, so Sum is the signed net amount: income
			// 70 and expense 20 on one key give 50.
			if (income)
				item.Sum += sum;
			else
				item.Sum -= sum;

			return item;
		}

		private static CardOperationTurnoverItem CreateNewItem(CardOperationTurnoverReport report, IDictionary row) {
			if (report.CalculateInitialBalances)
				return new CardOperationTurnoverItem {
					                                     GroupId = HibernateUtil.GetGuid(row, GROUP_ID),
					                                     GroupName = HibernateUtil.GetRowItem<string>(row, GROUP_NAME),
					                                     CardId = HibernateUtil.GetGuid(row, CARD_ID),
					                                     CardExternalId = HibernateUtil.GetRowItem<string>(row, CARD_EXTERNAL_ID),
					                                     CardNumber = HibernateUtil.GetRowItem<string>(row, CARD_NUMBER),
					                                     IsCardDeleted = HibernateUtil.GetBool(row, IS_CARD_DELETED)
				                                     };
			return new CardOperationTurnoverItem {
				                                     GroupId = HibernateUtil.GetGuid(row, GROUP_ID),
				                                     GroupName = HibernateUtil.GetRowItem<string>(row, GROUP_NAME),
				                                     CardId = HibernateUtil.GetGuid(row, CARD_ID),
				                                     CardExternalId = HibernateUtil.GetRowItem<string>(row, CARD_EXTERNAL_ID),
				                                     CardNumber = HibernateUtil.GetRowItem<string>(row, CARD_NUMBER),
				                                     IsCardDeleted = HibernateUtil.GetBool(row, IS_CARD_DELETED),
				                                     OrganizationId = HibernateUtil.GetGuid(row, ORG_ID),
				                                     OrganizationName = HibernateUtil.GetRowItem<string>(row, ORG_NAME),
				                                     ServiceId = HibernateUtil.GetGuid(row, SERVICE_ID),
				                                     ServiceName = HibernateUtil.GetRowItem<string>(row, SERVICE_NAME),
				                                     Time = HibernateUtil.GetDateTime(row, TIME)
			                                     };
		}

		#endregion
	}
}
