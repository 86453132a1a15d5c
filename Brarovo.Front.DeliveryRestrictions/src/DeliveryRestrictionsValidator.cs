/*
 * Checks an order against delivery restrictions. It picks restriction items by zone, tests a
 * delivery moment against weekday and working-hour windows, and tests an order sum against a
 * minimum. Flags on IDeliveryRestrictions decide whether the shared defaults or the per-item
 * values apply. CheckFrom and CheckTo compare whole minutes of the day, and both treat a window
 * whose end is not after its start as crossing midnight. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Common;
using Brarovo.Common.Localization;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.DeliveryRestrictions
{
    internal class DeliveryRestrictionsValidator
    {
        [NotNull]
        internal IDeliveryRestrictionItem[] FindItemsByZones([NotNull] IDeliveryRestrictions restrictions, [NotNull] ICollection<String> zonesNames)
        {
            if (restrictions == null)
            {
                throw new ArgumentNullException(nameof(restrictions));
            }

            return
                restrictions.Restrictions
                    .Where(r => zonesNames.Contains(r.Zone))
                    .ToArray();
        }

        [NotNull]
        internal CheckConditionResult FitToDate([NotNull] IDeliveryRestrictions restrictions,
                                       [CanBeNull] IDeliveryRestrictionItem item,
                                       DateTime? checkedDate,
                                       long deliveryDurationInMinutes)
        {
            if (restrictions == null)
            {
                throw new ArgumentNullException(nameof(restrictions));
            }
            // With no requested date there is nothing to test, so the check passes before any
            // setting is read.
            if (!checkedDate.HasValue)
            {
                return CheckConditionResult.CreateAllow();
            }

            // Two moments are tested: controlDate, when delivery must begin, and checkedDate, when
            // it must arrive. For example, a 10:30 arrival with a 90-minute duration gives a 09:00
            // start.
            var controlDate = checkedDate.Value.AddMinutes(-deliveryDurationInMinutes);
            var dayOfWeekNumber = 1 << controlDate.DayOfWeek.GetDayOfWeekNumber();
            // The weekday is taken from the start moment and is checked only for per-item week
            // maps with an item present. This check runs before the time check, so a wrong day is
            // reported even when the hours fit.
            if (!restrictions.UseSameRestrictionsOnAllWeek && item != null && (dayOfWeekNumber & item.WeekMap) == 0)
            {
                var weekMap = GetWeekMapAsStr(item.WeekMap);
                return CheckConditionResult.Reject(
                    String.Format(
                        DeliveryRestrictionsLocalResources.DayOfTheWeekIsUnacceptable,
                        CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(controlDate.DayOfWeek),
                        weekMap), deliveryDurationInMinutes);
            }

            // With a shared work time the item's own From/To is ignored: the start must pass
            // CheckFrom and the arrival must pass CheckTo against the default window.
            if (restrictions.UseSameWorkTimeInterval)
            {
                if (CheckFrom(restrictions.DefaultFrom, restrictions.DefaultTo, controlDate)
                    && CheckTo(restrictions.DefaultFrom, restrictions.DefaultTo, checkedDate.Value))
                {
                    return CheckConditionResult.CreateAllow();
                }

                return
                    CheckConditionResult.Reject(
                        String.Format(
                                DeliveryRestrictionsLocalResources.DeliveryTimeIsUnacceptable,
                                controlDate.ToShortTimeString(), 
                                TimeSpan.FromMinutes(deliveryDurationInMinutes).ToString(@"hh\:mm"),
                                restrictions.DefaultFrom?.ToTimeSpan().ToString(@"hh\:mm"),
                                restrictions.DefaultTo?.ToTimeSpan().ToString(@"hh\:mm")),
                        deliveryDurationInMinutes);
            }

            if (item == null
                ||
                 (CheckFrom(item.From, item.To, controlDate)
                    && CheckTo(item.From, item.To, checkedDate.Value)))
            {
                return CheckConditionResult.CreateAllow();
            }

            return
                CheckConditionResult.Reject(
                    String.Format(
                        DeliveryRestrictionsLocalResources.DeliveryTimeIsUnacceptableToRestrictionItem, 
                        controlDate.ToShortTimeString(),
                        TimeSpan.FromMinutes(deliveryDurationInMinutes).ToString(@"hh\:mm"),
                        item.From?.ToTimeSpan().ToString(@"hh\:mm"),
                        item.To?.ToTimeSpan().ToString(@"hh\:mm")),
                    deliveryDurationInMinutes);
        }

        /// <summary>
        /// Lists localized short day names for bits 0 to 6 of weekMap, joined by commas. Higher
        /// bits are ignored.
        /// </summary>
        private static string GetWeekMapAsStr(int weekMap)
        {
            var allSelectedDays = new List<String>();
            for (int i = 0; i < 7; ++i) // через все битовые флаги соответствующие выбранным дням
            {
                if ((1 << i & weekMap) > 0)
                {
                    allSelectedDays.Add(WeekDays.FromDayOfWeek(i.GetDayOfWeek()).GetLocalShortName());
                }
            }
            return String.Join(", ", allSelectedDays);
        }

        /// <summary>
        /// A missing start bound passes. Seconds are truncated, so 09:59:59 counts as minute 599.
        /// If from and to are equal, the overnight branch below accepts every minute.
        /// </summary>
        private bool CheckFrom(DayTime from, DayTime to,  DateTime checkedDate)
        {
            if (from == null)
            {
                return true;
            }
            // если есть ограничение от и если оно перескающее день 
            // то убедиться что время доставки сегодня либо после from или до to, не между
            // иначе проверяем только справедливость from
            if (to != null && to.Minutes <= from.Minutes) 
            {
                // For a 22:00–02:00 window (from 1320, to 120), a start at 23:15 (1395) passes and
                // a start at 12:00 (720) fails.
                return Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes
                       || Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes;
            }

            return Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes;
        }

        private bool CheckTo(DayTime from, DayTime to, DateTime checkedDate)
        {
            if (to == null)
            {
                return true;
            }

            // to равное нулю (полночь, которая и в начале и в конце дня) не ограничивает
            // если ограничение "перескающее день", то убедиться что время доставки после from = сегодня или до to = завтра
            // иначе проверяем только справедливость to
            if (from == null || to.Minutes > from.Minutes)
            {
                // In this branch to can be 0 only when from is missing, so a lone midnight end
                // never restricts.
                return to.Minutes == 0
                       || Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes;
            }

            // For 20:00–00:00 (to 0) every arrival passes. For 22:00–02:00, arrivals at 23:40
            // (1420) and 01:30 (90) pass, but 03:00 (180) fails.
            return to.Minutes == 0
                   || Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes
                   || Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes;
        }

        [NotNull]
        internal CheckConditionResult CheckMinSum(
            [NotNull] IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem restrictionItem,
            decimal? checkedSum,
            bool isCouriorDelivery,
            long deliveryDurationInMinutes)
        {
            if (!checkedSum.HasValue || !isCouriorDelivery)
            {
                return CheckConditionResult.CreateAllow();
            }
            if (restrictions.UseSameMinSum)
            {
                if (checkedSum >= restrictions.DefaultMinSum.GetValueOrDefault())
                {
                    return CheckConditionResult.CreateAllow();
                }
            }
            else if (restrictionItem == null || checkedSum >= restrictionItem.MinSum.GetValueOrDefault())
            {
                return CheckConditionResult.CreateAllow();
            }

            // For example, DefaultMinSum 500 and a sum of 450 give a rejection that shows both
            // numbers.
            if (restrictions.UseSameMinSum)
            {
                return CheckConditionResult.Reject(
                    String.Format(
                        DeliveryRestrictionsLocalResources.SumIsLessThenMinimum, 
                        checkedSum, 
                        restrictions.DefaultMinSum.GetValueOrDefault()), deliveryDurationInMinutes);
            }
            if(restrictionItem != null)
            {
                return CheckConditionResult.Reject(
                    String.Format(
                        DeliveryRestrictionsLocalResources.SumIsLessThenMinimumRestrictionItem,
                        checkedSum,
                        restrictionItem.MinSum.GetValueOrDefault()), deliveryDurationInMinutes);
            }

            return CheckConditionResult.CreateAllow();
        }
    }
}
