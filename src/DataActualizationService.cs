/*
 * Moves the dates of existing records so they sit relative to the current time. Start reads every
 * Id from the promotion, purchase and refund tables, plus Id and operation from the bonus movement
 * table, then runs one Update per row with a randomly chosen date. Each pass loads all of its rows
 * into memory and closes its reader before any update runs. Every date comes from GenerateDate
 * over a window that ends at the single _now captured in the constructor, so all records in one
 * run share the same reference moment.
 */
using System;
using System.Collections.Generic;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Talneren.DemoData.DataActualization
{
    public class DataActualizationService
    {

        #region ==    Fields    ==

        private readonly UserConnection _userConnection;
        /// <summary>
        /// Captured once in local time, so every window in a run ends at the same instant even if
        /// the updates take a while.
        /// </summary>
        private readonly DateTime _now;
        /// <summary>
        /// One Random, created without a seed, serves every pass, so each run gives different
        /// dates.
        /// </summary>
        private readonly Random _random;

        #endregion
        public DataActualizationService(UserConnection userConnection)
        {
            _userConnection = userConnection;
            _now = DateTime.Now;
            _random = new Random();
        }

        #region ==    Public    ==
        /// <summary>
        /// The passes run in this order with no error handling, so an exception in one Execute
        /// stops the later passes and leaves the earlier tables already changed.
        /// </summary>
        public void Start()
        {
            // Обновить информацию об акциях (начало акции переносим в интервал -365 .. 0 дней, окончание - через год после начала)
            List<Guid> promotions = GetIds("SmrPromotion");
            UpdatePromotions(promotions);

            // Обновить информацию о покупках (переносим покупки в интервал -182 .. 0 дней)
            List<Guid> purchases = GetIds("SmrPurchase");
            UpdatePurchases(purchases);

            // Обновить информацию о возвратах (переносим возвраты в интервал -182 .. 0 дней)
            List<Guid> refunds = GetIds("SmrRefund");
            UpdateRefunds(refunds);

            // Обновить информацию о бонусных движениях (начало начислений переносим в интервал -365 .. 0 дней с окончанием через год, списания в интервал -150 .. 0 дней)
            UpdateBonuses();
        }
        #endregion

        #region    Methods: Private

        private void UpdateRefunds(List<Guid> ids)
        {
            foreach (var id in ids)
            {
                DateTime randomDate = GenerateDate(_now.AddDays(-182), _now);

                Query update = new Update(_userConnection, "SmrRefund")
                    .Set("SmrRefundDate", Column.Parameter(randomDate))
                    .Where("Id").IsEqual(Column.Parameter(id));

                update.Execute();
            }
        }

        private void UpdatePurchases(List<Guid> ids)
        {
            foreach (var id in ids)
            {
                DateTime randomDate = GenerateDate(_now.AddDays(-182), _now);

                // Date and CompleteDate get the same value, so each purchase is completed on the
                // day it was made.
                Query update = new Update(_userConnection, "SmrPurchase")
                    .Set("Date", Column.Parameter(randomDate))
                    .Set("CompleteDate", Column.Parameter(randomDate))
                    .Where("Id").IsEqual(Column.Parameter(id));

                update.Execute();
            }
        }
        private void UpdatePromotions(List<Guid> promotions)
        {
            foreach (var id in promotions)
            {
                DateTime randomStart = GenerateDate(_now.AddYears(-1), _now);
                // The start falls between one year and one day before now, so the finish falls
                // between about now and a year ahead. For example, a start 100 days back gives a
                // finish about 265 days ahead.
                DateTime randomFinish = randomStart.AddYears(1);

                Query update = new Update(_userConnection, "SmrPromotion")
                    .Set("StartDate", Column.Parameter(randomStart))
                    .Set("FinishDate", Column.Parameter(randomFinish))          
                    .Where("Id").IsEqual(Column.Parameter(id));
                
                update.Execute();
            }
        }

        /// <summary>
        /// Selects the Id column of every row in the table, with no filter, and returns the whole
        /// list. The loops that update rows therefore work on a fixed snapshot.
        /// </summary>
        private List<Guid> GetIds(string table)
        {
            List<Guid> result = new List<Guid>();
            Select select = new Select(_userConnection)
                .Column("Id")
                .From(table);

            using (var dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var reader = select.ExecuteReader(dbExecutor))
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetGuid(0));
                    }
                }            
            }
            return result;
        }

        /// <summary>
        /// The offset comes from Random.Next(days), which returns 0..days-1, so the result is never
        /// later than one day before end. It keeps the time of day of start. For example, for a span
        /// of -182..0 days, days is 182 and the result falls between 182 days and 1 day before now.
        /// If days is 0, the result is start.
        /// </summary>
        private DateTime GenerateDate(DateTime start, DateTime end)
        {
            // For a one-year span, days is 365 or 366 depending on whether the span crosses 29
            // February.
            int days = (end - start).Days;
            return start.AddDays(_random.Next(days));
        }

        private void UpdateBonuses()
        {
            List<Bonus> bonuses = GetBonuses();
            foreach (Bonus bonus in bonuses)
            {
                // IsEqual returns the base Query type, so the cast gets back an Update that Set
                // can be called on. The Where clause is built first and each branch then adds its
                // own Set calls.
                Update update = (Update)new Update(_userConnection, "SmrBonusMovement")
                .Where("Id").IsEqual(Column.Parameter(bonus.Id));

                // A row counts as a charge whenever GetBonuses did not classify it as an expense.
                if (bonus.Operation == Operation.Charge)
                {
                    DateTime randomStart = GenerateDate(_now.AddYears(-1), _now);
                    DateTime randomFinish = randomStart.AddYears(1);
                    update.Set("StartDate", Column.Parameter(randomStart))
                    .Set("FinishDate", Column.Parameter(randomFinish));
                }
                else
                {
                    DateTime randomDate = GenerateDate(_now.AddDays(-150), _now);
                    update.Set("ExpenseDate", Column.Parameter(randomDate));
                }
                update.Execute();
            }
        }
        private List<Bonus> GetBonuses()
        {
            List<Bonus> result = new List<Bonus>();
            Select select = new Select(_userConnection)
                .Column("Id")
                .Column("MovementOperationId")
                .From("SmrBonusMovement");

            using (var dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var reader = select.ExecuteReader(dbExecutor))
                {
                    while (reader.Read())
                    {
                        // Only a MovementOperationId equal to Constants.Operation.Expense becomes
                        // Expense. Any other value, whatever it is, becomes Charge.
                        Operation op = reader.GetGuid(1) == Constants.Operation.Expense ?
                            Operation.Expense : Operation.Charge;
                        Bonus bonus = new Bonus { Id = reader.GetGuid(0), Operation = op};
                        result.Add(bonus);
                    }
                }            
            }
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Holds only what UpdateBonuses needs for each movement row: the Id to update and which set of
    /// dates to write.
    /// </summary>
    public class Bonus
    {
        public Guid Id { get; set; }
        public Operation Operation { get; set; }
    }
    public static class Constants
    {
        public static class Operation
        {
            /// <summary>
            /// This is the one id GetBonuses compares each row's MovementOperationId against.
            /// </summary>
            public static Guid Expense = Guid.Parse("3FD051EE-101B-4B01-834C-517999BAB26D");
        }
    }
    /// <summary>
    /// Charge is the first member, so it is also the default value of a Bonus's Operation.
    /// </summary>
    public enum Operation
    {
        Charge, Expense
    }
}
