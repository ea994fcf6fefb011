// Stand-in for the engine's persistence: queries run on its PostgreSQL database through Npgsql,
// and logs go to the console.
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.Utilities;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.Core.Persistence.Interfaces
{
    public interface ILogRepository
    {
        string SourceName { get; set; }
        Task LogToDb(string source, LogType logType, string message, string details);
        Task LogToDb(string source, LogType logType, long instantCommissionRequestID, long activationCommissionID, string message);
    }

    public interface IRepository<T>
    {
        Task<IReadOnlyList<T>> ListAllAsync();
    }

    public interface IUnitOfWork
    {
        ILogRepository Logs { get; }
        IRepository<EventType> EventTypes { get; }
        DataTable ExecuteQuery(string query);
    }

    public class UnitOfWork : IUnitOfWork, ILogRepository, IRepository<EventType>
    {
        private readonly string connectionString;

        public UnitOfWork(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ILogRepository Logs => this;
        public IRepository<EventType> EventTypes => this;
        public string SourceName { get; set; }

        public DataTable ExecuteQuery(string query)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(query, connection))
                using (var reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        public Task<IReadOnlyList<EventType>> ListAllAsync()
        {
            return Task.FromResult<IReadOnlyList<EventType>>(ExecuteQuery("SELECT * FROM \"EventTypes\"").ToList<EventType>());
        }

        public Task LogToDb(string source, LogType logType, string message, string details)
        {
            Console.Error.WriteLine($"{logType} {source}: {message} {details}");
            return Task.CompletedTask;
        }

        public Task LogToDb(string source, LogType logType, long instantCommissionRequestID, long activationCommissionID, string message)
        {
            return LogToDb(source, logType, message, $"request:{instantCommissionRequestID},activation:{activationCommissionID}");
        }
    }
}
