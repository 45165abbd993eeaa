// Stand-in for the application server that AppServerBridge calls, which cannot be had here.
// It serves ComBridge.ServiceReference.IBridgeService over net.tcp from an SQLite database
// whose tables are the providers, and runs under Mono.
// Usage: mono AppServer.exe host:port service user password database-file
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using ComBridge.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class BridgeService : IBridgeService
    {
        public static string User;
        public static string Password;
        public static string DatabaseFile;

        bool loggedIn;
        string company = "";

        static void Main(string[] args)
        {
            User = args[2];
            Password = args[3];
            DatabaseFile = args[4];
            ServiceHost host = new ServiceHost(typeof(BridgeService));
            CustomBinding binding = new CustomBinding(new NetTcpBinding(SecurityMode.None));
            binding.Elements.Add(new UntrackedTcpTransport(binding.Elements.Remove<TcpTransportBindingElement>()));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IBridgeService), binding,
                                                               "net.tcp://" + args[0] + "/" + args[1]);
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownArraysBehavior(operation));
            }
            host.Description.Behaviors.Add(new FaultBehavior());
            host.Open();
            Console.WriteLine("Listening at " + endpoint.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs one statement with its parameter values and returns at most max rows (all when max
        /// is negative), each an object[]. changed is the number of rows the statement changed.
        /// </summary>
        static object[] Run(string sql, IEnumerable<object> values, int max, out int changed)
        {
            List<object> rows = new List<object>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + DatabaseFile))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    foreach (object value in values)
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while ((max < 0 || rows.Count < max) && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        reader.Close();
                        changed = reader.RecordsAffected;
                    }
                }
            }
            return rows.ToArray();
        }

        static object[] Run(string sql, params object[] values)
        {
            int changed;
            return Run(sql, values, -1, out changed);
        }

        void CheckLogin()
        {
            if (!loggedIn)
                throw new InvalidOperationException("The session has not logged in");
        }

        /// <summary>
        /// Checks that a provider is a table of the database and returns its name quoted for SQL.
        /// </summary>
        string Table(string providerName)
        {
            CheckLogin();
            if (!Run("SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?", providerName).Any())
                throw new InvalidOperationException("no such table: " + providerName);
            return "\"" + providerName + "\"";
        }

        string FirstColumn(string table)
        {
            return "\"" + ((object[])Run("PRAGMA table_info(" + table + ")")[0])[1] + "\"";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            string table = Table(ProviderName);
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Run("INSERT INTO " + table + " VALUES (" + string.Join(", ", row.Select(v => "?")) + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params,
                                    ref object OwnerData)
        {
            CheckLogin();
            int changed;
            object[] rows = CommandText == ""
                ? Run("SELECT * FROM " + Table(ProviderName), new object[0], Count, out changed)
                : Run(CommandText, Params, Count, out changed);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string table = Table(ProviderName);
            return Run("SELECT * FROM " + table + " WHERE " + FirstColumn(table) + " IN (" + string.Join(", ", Data.Select(v => "?")) + ")",
                       Data);
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return string.Join(",", Run("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(row => ((object[])row)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Run("PRAGMA table_info(" + Table(ProviderName) + ")").Select(row => ((object[])row)[1]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string table = Table(ProviderName);
            object key = Row is object[] ? ((object[])Row)[0] : Row;
            return Run("SELECT * FROM " + table + " WHERE " + FirstColumn(table) + " = ?", key).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            int changed;
            Run(CommandText, Params as object[] ?? new[] { Params }, -1, out changed);
            Params = changed;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            loggedIn = pDataIN.Length == 2 && User.Equals(pDataIN[0]) && Password.Equals(pDataIN[1]);
            pDataOUT = loggedIn ? new object[] { User } : null;
            pStError = loggedIn ? "" : "The user or the password is wrong";
            return loggedIn ? 0 : 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Run("CREATE TABLE IF NOT EXISTS SALIDAS (PROGRAMA TEXT, FECHA TEXT)");
            Run("INSERT INTO SALIDAS VALUES (?, ?)", pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(code => (object)(company + "/" + code + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            try
            {
                pDataOUT = Run((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }
    }

    /// <summary>
    /// Mono ignores the contract's ServiceKnownType, so the serializers are told of object[] here.
    /// </summary>
    class KnownArraysBehavior : DataContractSerializerOperationBehavior
    {
        public KnownArraysBehavior(OperationDescription operation) : base(operation)
        {
        }

        public override System.Runtime.Serialization.XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(object[]) }).ToList());
        }

        public override System.Runtime.Serialization.XmlObjectSerializer CreateSerializer(Type type, System.Xml.XmlDictionaryString name,
                                                                                          System.Xml.XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(object[]) }).ToList());
        }
    }

    /// <summary>
    /// Under Mono a fault thrown by the service reaches the client as a CommunicationException. This
    /// builds the fault itself, with the exception's message and the request's MessageId, so that
    /// it arrives as a FaultException.
    /// </summary>
    class FaultBehavior : IServiceBehavior, IErrorHandler
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
                                         System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is TargetInvocationException && error.InnerException != null)
                error = error.InnerException;
            MessageFault messageFault = MessageFault.CreateFault(new FaultCode("Sender"), new FaultReason(error.Message));
            fault = Message.CreateMessage(version, messageFault, null);
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }
    }

    /// <summary>
    /// net.tcp whose listener keeps no list of the sessions it accepted. Mono's listener looks at
    /// the sockets of those sessions each time it takes a new connection, and when one of them is
    /// being closed at that moment it throws and drops the new connection, whose client then waits
    /// until its timeout. With an empty list there is nothing to look at.
    /// </summary>
    class UntrackedTcpTransport : TcpTransportBindingElement
    {
        public UntrackedTcpTransport(TcpTransportBindingElement other)
            : base(other)
        {
        }

        public override BindingElement Clone()
        {
            return new UntrackedTcpTransport(this);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            IChannelListener<TChannel> listener = base.BuildChannelListener<TChannel>(context);
            listener.GetType().GetField("accepted_channels", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(listener, new UntrackedChannels<TChannel>());
            return listener;
        }
    }

    /// <summary>
    /// A list that keeps nothing that is added to it.
    /// </summary>
    class UntrackedChannels<TChannel> : SynchronizedCollection<TChannel>
    {
        protected override void InsertItem(int index, TChannel item)
        {
        }
    }
}
