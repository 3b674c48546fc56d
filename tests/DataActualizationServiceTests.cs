/*
 * Checks DataActualizationService against a throwaway SQLite database. The constructor creates a
 * fresh file in the temp folder and runs DemoData.sql on it. It then snapshots the bonus movement
 * rows and runs Start through a second connection to the same file, noting the clock just before
 * and after. xUnit builds a new instance for each Fact, so every test sees its own freshly seeded
 * and shifted database. Each Fact reads rows back and checks the shifted dates against windows
 * measured from those two timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Talneren.DemoData.DataActualization;
using Terrasoft.Core;
using Xunit;

namespace Talneren.DemoData.Tests
{
    public class DataActualizationServiceTests : IDisposable
    {
        private const string BonusesQuery =
            "SELECT MovementOperationId, StartDate, FinishDate, ExpenseDate FROM SmrBonusMovement ORDER BY Id";

        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly SqliteConnection _connection;
        private readonly List<object[]> _bonusesBefore;
        private readonly DateTime _before;
        private readonly DateTime _after;

        public DataActualizationServiceTests()
        {
            _connection = new SqliteConnection("Data Source=" + _path);
            _connection.Open();
            using (var command = new SqliteCommand(File.ReadAllText("DemoData.sql"), _connection))
            {
                command.ExecuteNonQuery();
            }
            // Taken before Start so the bonus test can prove which columns stayed untouched.
            _bonusesBefore = Rows(BonusesQuery);
            _before = DateTime.Now;
            new DataActualizationService(new UserConnection("Data Source=" + _path)).Start();
            _after = DateTime.Now;
        }

        [Fact]
        public void Promotions_StartInLastYearAndFinishAYearLater()
        {
            foreach (object[] row in Rows("SELECT StartDate, FinishDate FROM SmrPromotion"))
            {
                AssertWithin(row[0], _before.AddYears(-1));
                Assert.Equal(Date(row[0]).AddYears(1), Date(row[1]));
            }
        }

        [Fact]
        public void Purchases_DateAndCompleteDateAreOneDayInLast182Days()
        {
            foreach (object[] row in Rows("SELECT Date, CompleteDate FROM SmrPurchase"))
            {
                AssertWithin(row[0], _before.AddDays(-182));
                Assert.Equal(row[0], row[1]);
            }
        }

        [Fact]
        public void Refunds_DateInLast182Days()
        {
            foreach (object[] row in Rows("SELECT SmrRefundDate FROM SmrRefund"))
            {
                AssertWithin(row[0], _before.AddDays(-182));
            }
        }

        [Fact]
        public void BonusMovements_ExpenseGetsExpenseDate_OthersGetPeriod()
        {
            List<object[]> after = Rows(BonusesQuery);
            Assert.Equal(2, after.Count);
            object[] expense = after[0], charge = after[1];
            Assert.Equal("3fd051ee-101b-4b01-834c-517999bab26d", expense[0]);
            AssertWithin(expense[3], _before.AddDays(-150));
            // The range 1..3 takes StartDate and FinishDate, which must match the snapshot for the
            // expense row; only its ExpenseDate may move.
            Assert.Equal(_bonusesBefore[0][1..3], expense[1..3]);
            AssertWithin(charge[1], _before.AddYears(-1));
            Assert.Equal(Date(charge[1]).AddYears(1), Date(charge[2]));
            // The charge row is the reverse case: its period moves while its ExpenseDate must stay
            // as it was.
            Assert.Equal(_bonusesBefore[1][3], charge[3]);
        }

        public void Dispose()
        {
            _connection.Dispose();
            // Clearing the pools releases the pooled file handle, so that File.Delete can remove
            // the database.
            SqliteConnection.ClearAllPools();
            File.Delete(_path);
        }

        private void AssertWithin(object value, DateTime from)
        {
            // The window ends one day before Start finished and begins at a point measured back
            // from _before. For example, if Start ends at 10:00 on the 20th, dates up to 10:00 on
            // the 19th pass.
            Assert.InRange(Date(value), from, _after.AddDays(-1));
        }

        private static DateTime Date(object value)
        {
            // SQLite hands these dates back as text, so they are parsed here; a non-string value
            // would throw an InvalidCastException.
            return DateTime.Parse((string)value);
        }

        private List<object[]> Rows(string sql)
        {
            var rows = new List<object[]>();
            using (var command = new SqliteCommand(sql, _connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
