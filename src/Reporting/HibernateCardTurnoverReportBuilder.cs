/*
 * Builds the card turnover report with an opening balance on each row. FillReport runs two
 * BuildReport passes in one session, first a clone covering everything before DateFrom and then
 * the report period. It maps both result sets by ItemKey and sets each period row's InitialBalance
 * to the opening row's income minus expenses. Rows are always split by group, and by card or
 * organization only when GroupByCards or GroupByOrganizations is set; the same flags decide the
 * key parts, the grouped and read columns, and the deletion filter.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardInfo;
using System.Collections;
using Spring.Data.NHibernate.Support;

namespace Brarovo.Card.Hibernate.Reporting {
	public class HibernateCardTurnoverReportBuilder : AbstractCardTurnoverReport<CardTurnoverReport, CardTurnoverReportItem>, ICardTurnoverReportBuilder {
		#region Fields

		/// <summary>
		/// Start of the opening period, which runs from here to the report's DateFrom.
		/// </summary>
		private static readonly DateTime MinDateTime = new DateTime(1900, 1, 1);

		#endregion

        #region Public methods

		public virtual void FillReport(CardTurnoverReport report) {
            Action<ISession> action = session => FillReport(report, session);
			ExecuteReport(action);
        }

        #endregion

        #region Inner classes

        /// <summary>
        /// Dictionary key for a result row; parts not selected by the grouping flags stay
        /// Guid.Empty, so rows differing only in those parts merge under one key.
        /// </summary>
        private class ItemKey {
			#region public Properties

			public Guid GroupId { private get; set; }
			public Guid CardId { private get; set; }
			public Guid OrgId { private get; set; }

			#endregion

			#region Overriden methods

			public override int GetHashCode() {
				// Sums the three part hashes, so keys with the same parts in swapped positions
				// share a hash code, but Equals still tells them apart.
				return HibernateUtil.GetHash(OrgId) + HibernateUtil.GetHash(GroupId) + HibernateUtil.GetHash(CardId);
			}

			public override bool Equals(object obj) {
				if (!(obj is ItemKey))
					return false;

				ItemKey item = (ItemKey)obj;
				return CardId.Equals(item.CardId) && GroupId.Equals(item.GroupId) && OrgId.Equals(item.OrgId);
			}

			#endregion
		}

		#endregion

		#region Methods

		private void FillReport(CardTurnoverReport report, ISession session) {
			CardTurnoverReport initialReport = report.Clone();
			initialReport.DateFrom = MinDateTime;
			initialReport.DateTo = report.DateFrom;
			// The opening pass always runs with this option off; the report's own flag is applied
			// later in AddNotUsedCards.
			initialReport.ShowOnlyUsedCards = false;
			BuildReport(initialReport, session);
			BuildReport(report, session);
			IDictionary<ItemKey, CardTurnoverReportItem> initial = GetItemsMap(initialReport);
			IDictionary<ItemKey, CardTurnoverReportItem> actual = GetItemsMap(report);

			//Расчет начального остатка для каждой строки
			foreach (var item in actual) {
				var key = item.Key;
				var value = item.Value;
				if (!initial.ContainsKey(key)) {
					value.InitialBalance = 0;
				}
				else {
					var itemInitial = initial[key];
					// Example: opening income 500 and expenses 120 give an InitialBalance of 380;
					// a key absent from the opening pass starts at 0.
					value.InitialBalance = itemInitial.Income - itemInitial.Expenses;
				}
			}
			AddNotUsedCards(report, actual, initial);
		}

		private static void AddNotUsedCards(CardTurnoverReport report, IDictionary<ItemKey, CardTurnoverReportItem> items, IDictionary<ItemKey, CardTurnoverReportItem> initialItems) {
			if (!report.ShowOnlyUsedCards) {
				foreach (var item in initialItems) {
					var key = item.Key;
					// Only keys with an opening row and no period row get a new item, so such
					// cards appear with zero income and expenses.
					if (!items.ContainsKey(key)) {
						var initialValue = item.Value;
						var newItem = new CardTurnoverReportItem {
							CardId = initialValue.CardId,
							CardExternalId = initialValue.CardExternalId,
							GroupId = initialValue.GroupId,
							GroupName = initialValue.GroupName,
							InitialBalance = initialValue.Income - initialValue.Expenses,
							OrganizationId = initialValue.OrganizationId,
							OrganizationName = initialValue.OrganizationName,
							Expenses = 0,
							Income = 0,
							CardNumber = initialValue.CardNumber,
							IsCardDeleted = initialValue.IsCardDeleted
						};
						report.Items.Add(newItem);
					}
				}
			}
		}

		private static IDictionary<ItemKey, CardTurnoverReportItem> GetItemsMap(CardTurnoverReport report) {
			IDictionary<ItemKey, CardTurnoverReportItem> itemsMap = new Dictionary<ItemKey, CardTurnoverReportItem>();
			foreach (CardTurnoverReportItem item in report.Items) {
				// Dictionary.Add throws ArgumentException if two items in report.Items produce
				// equal keys.
				itemsMap.Add(GetKey(report, item), item);
			}
			return itemsMap;
		}

		protected override IDictionary<string, string> GetAdditionalGroupings(CardTurnoverReport report) {
			var result = new Dictionary<string, string>();
			if (report.GroupByCards) {
				result.Add(CARD_ID, AllAliases[CARD_ID]);
				result.Add(CARD_EXTERNAL_ID, AllAliases[CARD_EXTERNAL_ID]);
				result.Add(CARD_NUMBER, AllAliases[CARD_NUMBER]);
				result.Add(IS_CARD_DELETED, AllAliases[IS_CARD_DELETED]);
			}
			if (report.GroupByOrganizations) {
				result.Add(ORG_ID, AllAliases[ORG_ID]);
				result.Add(ORG_NAME, AllAliases[ORG_NAME]);
			}
			return result;
		}

		protected override string[] GetFilters(CardTurnoverReport report) {
			// The deletion condition applies only when rows are grouped by cards and deleted cards
			// are not wanted; otherwise that slot is an empty string.
			var filters = new List<string> {
				report.IncludeDeletedCards || !report.GroupByCards ? "" : HibernateUtil.GetDeletionStringFilter("card", false),
				HibernateUtil.GetFilter(report.CardTypesFilter, AllAliases[GROUP_ID]),
				HibernateUtil.GetFilter(report.ServicesFilter, AllAliases[SERVICE_ID]),
				HibernateUtil.GetFilter(report.OrganizationsFilter, AllAliases[ORG_ID])
			};
			return filters.ToArray();
		}

		protected override CardTurnoverReportItem UpdateItem(CardTurnoverReport report, IDictionary row,
															 IDictionary<object, CardTurnoverReportItem> items, bool income) {
			// The row key and the key stored on insert come from the same grouping flags, so a
			// later row for the same group, card and organization finds this item.
			var itemKey = GetKey(report, row);
			CardTurnoverReportItem item;
			if (items.ContainsKey(itemKey))
				item = items[itemKey];
			else {
				item = CreateNewItem(report, row);
				items.Add(GetKey(report, item), item);
			}
			// Income and Expenses are assigned, not added, so a later row for the same key and
			// direction replaces the earlier value.
			if (income)
				item.Income = HibernateUtil.GetDecimal(row, VALUE);
			else
				item.Expenses = HibernateUtil.GetDecimal(row, VALUE);
			return item;
		}

		private static CardTurnoverReportItem CreateNewItem(CardTurnoverReport report, IDictionary row) {
			var item = new CardTurnoverReportItem {
				                                      GroupId = HibernateUtil.GetGuid(row, GROUP_ID),
				                                      GroupName = HibernateUtil.GetRowItem<string>(row, GROUP_NAME)
			                                      };
			FillCardInfo(report, row, item);
			return item;
		}

		/// <summary>
		/// Group is always part of the key; card and organization ids count only when their
		/// grouping flag is on.
		/// </summary>
		private static ItemKey GetKey(CardTurnoverReport report, Guid groupId, Guid cardId, Guid orgId) {
			var key = new ItemKey {GroupId = groupId};
			if (report.GroupByCards)
				key.CardId = cardId;
			if (report.GroupByOrganizations)
				key.OrgId = orgId;

			return key;
		}

		private static ItemKey GetKey(CardTurnoverReport report, CardTurnoverReportItem item) {
			return GetKey(report, item.GroupId, item.CardId, item.OrganizationId);
		}

		private static ItemKey GetKey(CardTurnoverReport report, IDictionary row) {
			// Card and organization columns are read only under the same flags for which
			// GetAdditionalGroupings adds them.
			return GetKey(report, HibernateUtil.GetGuid(row, GROUP_ID),
						  report.GroupByCards ? HibernateUtil.GetGuid(row, CARD_ID) : Guid.Empty,
						  report.GroupByOrganizations ? HibernateUtil.GetGuid(row, ORG_ID) : Guid.Empty);
		}

		/// <summary>
		/// Without card grouping the card fields keep their defaults, and likewise the organization
		/// fields without organization grouping.
		/// </summary>
		private static void FillCardInfo(CardTurnoverReport report, IDictionary row, CardTurnoverReportItem item) {
			if (report.GroupByCards) {
				item.CardId = HibernateUtil.GetGuid(row, CARD_ID);
				item.CardExternalId = HibernateUtil.GetRowItem<string>(row, CARD_EXTERNAL_ID);
				item.CardNumber = HibernateUtil.GetRowItem<string>(row, CARD_NUMBER);
				item.IsCardDeleted = HibernateUtil.GetBool(row, IS_CARD_DELETED);
			}
			if (report.GroupByOrganizations) {
				item.OrganizationId = HibernateUtil.GetGuid(row, ORG_ID);
				item.OrganizationName = HibernateUtil.GetRowItem<string>(row, ORG_NAME);
			}
		}

		#endregion
	}
}
