// The host's part, and no more: opens the SQLite database named on the command line (made from
// db/schema.sql when new), builds the session context, and either calls a contract method through
// ServiceFactory or runs a schedule service once, as the host's scheduler does.
//
//   Example <db file> [--user ID] [--set Key=Value ...] call <Contract> <Method> <json arguments>
//   Example <db file> [--user ID] [--set Key=Value ...] schedule <IScheduleService class>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example <db file> [--user ID] [--set Key=Value] call <Contract> <Method> <json arguments> | schedule <class>");
                return 2;
            }
            var ctx = Open(args[0]);
            int i = 1;
            for (; i < args.Length && args[i].StartsWith("--"); i += 2)
            {
                if (args[i] == "--user")
                {
                    ctx.UserId = long.Parse(args[i + 1]);
                }
                else if (args[i] == "--set")
                {
                    int eq = args[i + 1].IndexOf('=');
                    HostConfig.Set(args[i + 1].Substring(0, eq), args[i + 1].Substring(eq + 1));
                }
            }
            try
            {
                if (args[i] == "call")
                {
                    object result = Call(ctx, args[i + 1], args[i + 2], args.Length > i + 3 ? args[i + 3] : "[]");
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new DynamicObjectConverter()));
                }
                else if (args[i] == "schedule")
                {
                    Schedule(ctx, args[i + 1]);
                }
                return 0;
            }
            finally
            {
                DBUtils.CloseAll();
            }
        }

        /// <summary>Writes a dynamic object as its properties.</summary>
        private class DynamicObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(Kingdee.BOS.Orm.DataEntity.DynamicObject).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var obj = (Kingdee.BOS.Orm.DataEntity.DynamicObject)value;
                serializer.Serialize(writer, obj.PropertyNames.ToDictionary(n => n, n => obj[n]));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>Opens (or creates from schema.sql) the database and makes a session on it.</summary>
        public static Context Open(string file)
        {
            bool isNew = !File.Exists(file);
            DataCenter.Register("main", file);
            var ctx = new Context { DBId = "main", UserId = 100001, UserName = "administrator" };
            if (isNew)
            {
                string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                foreach (var statement in schema.Split(';').Where(s => s.Trim().Length > 0))
                {
                    DBUtils.Execute(ctx, statement);
                }
            }
            return ctx;
        }

        /// <summary>Resolves the contract as the host does and calls the method whose parameters the JSON array fills.</summary>
        public static object Call(Context ctx, string contract, string method, string json)
        {
            var contractType = typeof(ServiceFactory).Assembly.GetTypes().First(t => t.IsInterface && (t.Name == contract || t.FullName == contract));
            var service = typeof(ServiceFactory).GetMethod("GetService").MakeGenericMethod(contractType).Invoke(null, new object[] { ctx });
            var values = JArray.Parse(json);
            var target = contractType.GetMethods().First(m => m.Name == method && m.GetParameters().Count(p => p.ParameterType != typeof(Context)) == values.Count);
            int next = 0;
            var arguments = target.GetParameters().Select(p => p.ParameterType == typeof(Context) ? ctx : values[next++].ToObject(p.ParameterType)).ToArray();
            try
            {
                return target.Invoke(service, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Runs the named schedule service once, as the host's scheduler does.</summary>
        public static void Schedule(Context ctx, string className)
        {
            var type = Assembly.Load("Kingdee.BOS.App.KDSService").GetTypes()
                .First(t => typeof(IScheduleService).IsAssignableFrom(t) && !t.IsInterface && (t.Name == className || t.FullName == className));
            ((IScheduleService)Activator.CreateInstance(type)).Run(ctx, new Kingdee.BOS.Core.Schedule { Id = type.Name, Name = type.Name, ExecuteTime = DateTime.Now });
            Console.WriteLine("ran " + type.FullName);
        }
    }
}
