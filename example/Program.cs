// The host's part, and no more: opens the SQLite database named on the command line (made from
// db/schema.sql when new), builds the session context as sign-in does, and either calls a contract
// method through ServiceFactory within a web request, runs a schedule service once, as the host's
// scheduler does, or stores the session in an auto-create scheme, as the scheme form does on save.
//
//   Example <db file> [--user ID] [--session ID] [--org ID] [--set Key=Value ...] call <Contract> <Method> <json arguments>
//   Example <db file> [options] schedule <IScheduleService class>
//   Example <db file> [options] scheme <scheme number>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example <db file> [--user ID] [--session ID] [--org ID] [--set Key=Value] call <Contract> <Method> <json arguments> | schedule <class> | scheme <number>");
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
                else if (args[i] == "--session")
                {
                    ctx.ContextId = args[i + 1];
                }
                else if (args[i] == "--org")
                {
                    ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = long.Parse(args[i + 1]) };
                }
                else if (args[i] == "--set")
                {
                    int eq = args[i + 1].IndexOf('=');
                    HostConfig.Set(args[i + 1].Substring(0, eq), args[i + 1].Substring(eq + 1));
                }
            }
            try
            {
                ctx.UserName = DBUtils.ExecuteScalar(ctx, "SELECT FNAME FROM T_SEC_USER WHERE FUSERID=@ID", ctx.UserName, new SqlParam("@ID", KDDbType.Int64, ctx.UserId));
                if (args[i] == "call")
                {
                    object result = Call(ctx, args[i + 1], args[i + 2], args.Length > i + 3 ? args[i + 3] : "[]");
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new DynamicObjectConverter()));
                }
                else if (args[i] == "schedule")
                {
                    Schedule(ctx, args[i + 1]);
                }
                else if (args[i] == "scheme")
                {
                    using (var stream = new MemoryStream())
                    {
                        new BinaryFormatter().Serialize(stream, ctx);
                        int count = DBUtils.Execute(ctx, "UPDATE T_KDS_AUTOCREATESCHEME SET FCONTEXT=@C WHERE FNUMBER=@N",
                            new SqlParam("@C", KDDbType.Binary, stream.ToArray()), new SqlParam("@N", KDDbType.String, args[i + 1]));
                        Console.WriteLine("session stored in " + count + " scheme(s)");
                    }
                }
                return 0;
            }
            finally
            {
                DBUtils.CloseAll();
            }
        }

        /// <summary>Writes a dynamic object as its properties and reads a JSON object into one (nested objects and arrays kept as JSON).</summary>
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
                var obj = new Kingdee.BOS.Orm.DataEntity.DynamicObject();
                foreach (var property in JObject.Load(reader).Properties())
                {
                    obj[property.Name] = property.Value is JValue value ? value.Value : property.Value;
                }
                return obj;
            }
        }

        /// <summary>Reads a dynamic object type from its name and its simple properties: {"Name":"T","Properties":{"F1":"System.Int64"}}.</summary>
        private class DynamicObjectTypeConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var json = JObject.Load(reader);
                var type = new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType((string)json["Name"]);
                foreach (var property in ((JObject)json["Properties"]).Properties())
                {
                    type.RegisterSimpleProperty(property.Name, Type.GetType((string)property.Value, true));
                }
                return type;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>Reads a platform interface as the one stand-in class that implements it.</summary>
        private class InterfaceConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType)
            {
                return objectType.IsInterface && objectType.Assembly == typeof(Context).Assembly;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return serializer.Deserialize(reader, objectType.Assembly.GetTypes().Single(t => t.IsClass && !t.IsAbstract && objectType.IsAssignableFrom(t)));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>Finds the type a "$type" property names by its name or full name among the stand-ins, else as Json.NET does.</summary>
        private class StandInTypes : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                return typeof(Context).Assembly.GetTypes().FirstOrDefault(t => assemblyName == null && (t.Name == typeName || t.FullName == typeName))
                    ?? base.BindToType(assemblyName, typeName);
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

        /// <summary>
        /// Resolves the contract as the host does and calls the first overload whose parameters the JSON array
        /// converts to, within a web request on a local URL as the web host makes for each call.
        /// </summary>
        public static object Call(Context ctx, string contract, string method, string json)
        {
            var contractType = typeof(ServiceFactory).Assembly.GetTypes().First(t => t.IsInterface && (t.Name == contract || t.FullName == contract));
            var service = typeof(ServiceFactory).GetMethod("GetService").MakeGenericMethod(contractType).Invoke(null, new object[] { ctx });
            var values = JArray.Parse(json);
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new StandInTypes(),
                Converters = { new DynamicObjectConverter(), new DynamicObjectTypeConverter(), new InterfaceConverter() },
            });
            Exception refused = new MissingMethodException(contract, method);
            foreach (var target in contractType.GetMethods().Where(m => m.Name == method && m.GetParameters().Count(p => p.ParameterType != typeof(Context)) == values.Count))
            {
                object[] arguments;
                try
                {
                    int next = 0;
                    arguments = target.GetParameters().Select(p => p.ParameterType == typeof(Context) ? ctx : values[next++].ToObject(p.ParameterType, serializer)).ToArray();
                }
                catch (Exception e)
                {
                    refused = e;
                    continue;
                }
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/call", ""), new HttpResponse(TextWriter.Null));
                try
                {
                    return target.Invoke(service, arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                finally
                {
                    HttpContext.Current = null;
                }
            }
            throw refused;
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
