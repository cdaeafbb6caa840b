using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Tasks;

/// <summary>The dashboard's counts: open tasks past due, due today, ticked today and all open.</summary>
public sealed record TaskSummary(int Overdue, int Today, int DoneToday, int Open);

/// <summary>Each user's planner of to-dos on this till. Dates are local days as "yyyy-MM-dd".</summary>
public static class TaskService
{
    public static string Today() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static TaskSummary Summary(long userId)
    {
        using var db = PosDatabase.Open();
        var tasks = db.PosTasks.AsNoTracking().Where(t => t.UserId == userId).ToList();
        var today = Today();
        return new TaskSummary(
            tasks.Count(t => !t.IsDone && string.CompareOrdinal(t.DueDate, today) < 0),
            tasks.Count(t => !t.IsDone && t.DueDate == today),
            tasks.Count(t => t.IsDone && t.DoneOn == today),
            tasks.Count(t => !t.IsDone));
    }

    /// <summary>The user's tasks due in the month's year and month, open first, then by due date.</summary>
    public static IReadOnlyList<PosTask> Month(long userId, DateOnly month)
    {
        var prefix = month.ToString("yyyy-MM-", CultureInfo.InvariantCulture);
        using var db = PosDatabase.Open();
        return db.PosTasks.AsNoTracking()
            .Where(t => t.UserId == userId && t.DueDate.StartsWith(prefix))
            .OrderBy(t => t.IsDone).ThenBy(t => t.DueDate).ThenBy(t => t.Id)
            .ToList();
    }

    public static PosTask Add(long userId, string title, string dueDate, string? notes,
        long? customerId = null, string? customerName = null)
    {
        using var db = PosDatabase.Open();
        var task = new PosTask
        {
            UserId = userId, Title = title, DueDate = dueDate, Notes = notes,
            CustomerId = customerId, CustomerName = customerName,
        };
        db.PosTasks.Add(task);
        db.SaveChanges();
        return task;
    }

    /// <summary>Ticks an open task (today is its done day) or opens a ticked one again.</summary>
    public static void Toggle(long taskId)
    {
        using var db = PosDatabase.Open();
        if (db.PosTasks.Find(taskId) is not { } task) return;
        task.IsDone = !task.IsDone;
        task.DoneOn = task.IsDone ? Today() : null;
        db.SaveChanges();
    }

    public static void Remove(long taskId)
    {
        using var db = PosDatabase.Open();
        db.PosTasks.Where(t => t.Id == taskId).ExecuteDelete();
    }
}
