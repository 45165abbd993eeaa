/*
 * Exposes a COM object that forwards each call from a COM client to a sessionful WCF service
 * channel, turning COM variants into the object[] arguments the contract expects and turning every
 * failure into a COMException. Set_Appserver has to run first because it creates the channel that
 * all other members use. ProgramLogin remembers its input, so InicializaServer can later rebuild
 * the channel with the stored server and service and log in again with the same data. On
 * connection or timeout failures, each method does one of three things: reconnect and retry once,
 * reconnect and report the error, or report only. Dispose ends the session by closing or aborting
 * the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using System.ServiceModel.Description;

namespace ComBridge
{
    /// <summary>
    /// Clients bind to this interface through its Guid. With no InterfaceType attribute it is
    /// exposed as a dual interface, so early-bound clients also depend on the order of its members.
    /// </summary>
    [Guid("AD77A3C2-BC4D-4B30-8FAF-8F13AD427162"),
    ComVisible(true)]
    public interface IAppServerBridge
    {
        /// <summary>
        /// Has to be called before any other member, because it creates the channel they all use.
        /// </summary>
        void Set_Appserver(string server, string service);

        int ProgramLogin(object p_data_in, out object p_data_out,  out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, 
                                       out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa (object pDataIN);

        int EjecutarSQL (object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual generates a class interface that holds every public member, so the AS_ methods of
    /// Midas.IAppServer are reachable from COM through this class as well.
    /// </summary>
    [Guid("7B16283D-ACD6-4EF6-962A-B59BA46C8B97"),
    ProgId("KNmIcpsfBD.KNmIcpsf"),
    ClassInterface(ClassInterfaceType.AutoDual),
    ComVisible(true)]

    public class AppServerBridge : IAppServerBridge, Midas.IAppServer, IDisposable
    {
            /// <summary>
            /// Stays null until Set_Appserver runs. A call made before that raises
            /// NullReferenceException, which the general catch in each method reports as a
            /// COMException.
            /// </summary>
            ServiceReference.IBridgeService com;

            /// <summary>
            /// ProgramLogin stores the login input here and InicializaServer replays it. The
            /// replayed login writes its outputs into g_data_out and g_Txterror.
            /// </summary>
            object g_data_in;
            object g_data_out;
            string g_Txterror;
            /// <summary>
            /// The last server and service passed to Set_Appserver. InicializaServer reuses them to
            /// open a new channel.
            /// </summary>
            string g_server;
            string g_service;
        /// <summary>
        /// Appended to the exception type name when a timeout, and in some methods a connection
        /// loss, is reported as an expired session.
        /// </summary>
        private const string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public AppServerBridge()
        {
        }

        /// <summary>
        /// The order matters. Set_Appserver has to replace the channel first, so that the repeated
        /// login runs on the new session that the following calls will use.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_server, g_service);
            // Only a result of 1 counts as a failed login. It is raised with the text the login
            // returned, so the caller sees this error instead of the original one.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        public void Set_Appserver(string server, string service)
        {
            g_server = server;
            g_service = service;
            // Each call replaces the current channel and aborts the one it replaces, which may be
            // faulted.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The replacement channel comes from a ServiceWrapper built from the same server and
            // service strings that were just stored.
            com = new ServiceWrapper<ServiceReference.IBridgeService>(server, service).Channel;
        }

        #region IAppServer Members
            /// <summary>
            /// The catch order matters here and in every method below. FaultException derives from
            /// CommunicationException, so it must be caught first. Otherwise a service-side error
            /// would trigger a reconnect instead of being reported.
            /// </summary>
            public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
            {
                try
                {
                    object data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                    // A null result is replaced by DBNull.Value, so the COM client gets a null
                    // variant instead of an empty one.
                    if (data == null)
                        return DBNull.Value;
                    else
                        return data;
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    // The session is rebuilt, but the batch is not sent again: the server may have
                    // applied it before the connection dropped. The error goes to the COM client.
                    InicializaServer();
                    throw new COMException(cex.GetType().FullName + cex.Message);
                }
                catch (TimeoutException tsex)
                {
                    // A timeout is handled like a lost connection: the session is rebuilt and the
                    // batch is not sent again.
                    InicializaServer();
                    throw new COMException(tsex.GetType().FullName + tsex.Message);
                }
                catch (Exception ex)
                {
                    // The type name and the message are joined with no separator, for example
                    // "System.InvalidCastException" followed directly by the message text.
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// Params is normalized to object[] because the contract takes a ref object[]. DBNull
            /// becomes {""}, an object[] is passed unchanged, and any other value such as 5 is
            /// wrapped as {5}.
            /// </summary>
            public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, 
                                        ref object OwnerData)
            {
                // A null CommandText is sent as an empty string.
                if (CommandText == null)
                    CommandText = "";

                if (Params is DBNull)
                    Params = "";
                object[] Parametros;
                if (Params is object[] && !(Params is DBNull))                  
                    Parametros = (object[])Params;
                else
                {
                    Parametros = new object[1];
                    Parametros[0] = Params; 
                }
                
                try
                {
                    // Whatever Params held, the COM caller always gets back an empty string in it.
                    object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);                    
                    Params = "";// en Parametros viene el dato modificado
                    return data;
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException)
                {
                    // Unlike writes, a read is sent again once on the rebuilt session. If the
                    // retry also throws, that exception leaves the method unwrapped, because
                    // sibling catch blocks do not catch it.
                    InicializaServer();
                    object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                    Params = "";// en Parametros viene el dato modificado
                    return data;


                }
                catch (TimeoutException )
                {
                    // A timeout gets the same rebuild and single retry as a lost connection.
                    InicializaServer();
                    object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                    Params = "";// en Parametros viene el dato modificado
                    return data;
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// Data must be DBNull or an object[]. DBNull becomes {""}, and any other type fails at
            /// the cast, before the try.
            /// </summary>
            public object AS_DataRequest(string ProviderName, object Data)
            {
                object[] Parametros;
                if (!(Data is DBNull))
                     Parametros = (object[])Data;
                else 
                {
                     Parametros = new object[1]; 
                     Parametros[0] = ""; 
                }

                try
                {                    
                    return com.AS_DataRequest(ProviderName, Parametros);
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException)
                {
                    // A lost connection is retried once after a re-login. A timeout below is not
                    // retried and is reported as an expired session.
                    InicializaServer();
                    return com.AS_DataRequest(ProviderName, Parametros);
                }
                catch (TimeoutException ex)
                {
                    // The timeout's own message is dropped and the fixed inactivity text goes
                    // after the type name.
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// Takes no arguments, so it can be repeated as is after a reconnect. It has the same
            /// retry-on-connection-loss and report-on-timeout pattern as AS_DataRequest.
            /// </summary>
            public object AS_GetProviderNames()
            {             
                try
                {
                    return com.AS_GetProviderNames();
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException)
                {
                    InicializaServer();
                    return com.AS_GetProviderNames();
                }
                catch (TimeoutException ex)
                {
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// OwnerData is passed by ref to both the first call and the retry, so the caller gets
            /// the value from whichever call completed.
            /// </summary>
            public object AS_GetParams(string ProviderName,  ref object OwnerData)
            {
                try
                {
                    return com.AS_GetParams(ProviderName, ref OwnerData);
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException)
                {
                    InicializaServer();
                    return com.AS_GetParams(ProviderName, ref OwnerData);
                }
                catch (TimeoutException ex)
                {
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// Row is passed through without conversion, unlike Params in AS_GetRecords.
            /// </summary>
            public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
            {
                try
                {
                    return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException)
                {
                    InicializaServer();
                    return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

                }
                catch (TimeoutException ex)
                {
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// The only AS_ method here that never calls InicializaServer. Params also goes to the
            /// service unchanged, without the object[] normalization of AS_GetRecords.
            /// </summary>
            public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
            {
                try
                {
                    com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    // Reports only the connection error's message, with no type name in front.
                    throw new System.Runtime.InteropServices.COMException(cex.Message);                    
                }
                catch (TimeoutException ex)
                {
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }
        #endregion
            /// <summary>
            /// The service's result is returned unchanged. InicializaServer treats 1 as a failed
            /// login.
            /// </summary>
            public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
            {
                try
                {
                    // Stored before the cast and the call, so the value is kept even when this
                    // login fails. Later reconnects replay exactly this input.
                    g_data_in = p_data_in;
                    // p_data_in must be an object[]. Any other type throws here and is reported by
                    // the general catch with only the exception message.
                    object[] lDatosEntrada = (object[])p_data_in;

                    object[] arrDatos;
                    int result = com.ProgramLogin(lDatosEntrada, out arrDatos, out p_txtError);
                    p_data_out = arrDatos;
                    return result; 
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    // Connection problems are not thrown. They return 1, as a failed login does,
                    // with the message in p_txtError and 0 in p_data_out, so InicializaServer
                    // raises them too.
                    p_data_out = 0;
                    p_txtError = cex.Message;
                    return 1;
                }
                catch (TimeoutException tsex)
                {
                    // A timeout is turned into the same failed-login result as a lost connection.
                    p_data_out = 0;
                    p_txtError = tsex.Message;
                    return 1;
                }
                catch (Exception ex)
                {
                    // Unlike most methods in this class, the message is not prefixed with the
                    // exception type name.
                    throw new COMException(ex.Message);
                }

            }

            /// <summary>
            /// DBNull input is sent as {""}. Any other value must be an object[], because this cast
            /// runs before the try.
            /// </summary>
            public int Generic(object pDataIN, out object pDataOUT)
            {                
                object[] parametrosEntrada;

                if (pDataIN is DBNull)
                    {
                        parametrosEntrada = new object[1]; 
                        parametrosEntrada[0] = ""; 
                    }
                    else 
                        parametrosEntrada = (object[])pDataIN;

                try
                {
                    object[] arrDatos;
                    int result = com.Generic(parametrosEntrada, out arrDatos);
                    pDataOUT = arrDatos;
                    return result;
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    // A lost connection is reported as an expired session, with no reconnect and
                    // no retry.
                    throw new COMException(cex.GetType().FullName + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

        #region
            /// <summary>
            /// In this group of methods, the type name and the message are separated by two spaces.
            /// Connection loss and timeout both report the inactivity text without reconnecting.
            /// </summary>
            public DateTime BuscarFechaServidor()
            {
                try
                {
                    return com.BuscarFechaServidor();
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }

            /// <summary>
            /// The program code is passed straight to the service. Nothing comes back except
            /// possible errors.
            /// </summary>
            public void ActualizarSalidas(string pStCodProg)
            {
                try
                {
                    com.ActualizarSalidas(pStCodProg);                                                        
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }

            /// <summary>
            /// The cast runs inside the try, so a non-array pArrPrograma reaches the caller as a
            /// COMException naming InvalidCastException. The output array is handed back as an
            /// object, which COM receives as a variant array.
            /// </summary>
            public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
            {
                try
                {
                    object[] lArrPrograma = (object[])pArrPrograma;
                    object[] lDataOUT;                    
                    com.BuscarPathProgramaArreglo(lArrPrograma, pStParams, pStTipUsua, pStCodUsua, out lDataOUT);
                    pDataOUT = lDataOUT;
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }

            /// <summary>
            /// The service's int result is returned unchanged. A non-array input is reported
            /// through the general catch.
            /// </summary>
            public int GenerarRMT(object pDataIN)
            {
                try
                {
                    object[] parametrosEntrada = (object[])pDataIN;
                    return com.GenerarRMT(parametrosEntrada);
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }

            /// <summary>
            /// Same cast-and-forward pattern as GenerarRMT, with no return value.
            /// </summary>
            public void AsignaEmpresa(object pDataIN)
            {
                try
                {
                    object[] parametrosEntrada = (object[])pDataIN;
                    com.AsignaEmpresa(parametrosEntrada);                   
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (TimeoutException tsex)
                {
                    throw new COMException(tsex.GetType().FullName + "  " + InactivityMessage);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }            
        #endregion

            /// <summary>
            /// The service's result and its error text in pStError go straight back to the caller.
            /// </summary>
            public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
            {
                try
                {
                    object[] parametrosEntrada = (object[])pDataIN;
                    object[] arrDatos;
                    int result = com.EjecutarSQL(parametrosEntrada, out arrDatos, out pStError);
                    pDataOUT = arrDatos;
                    return result;
                }
                catch (FaultException fex)
                {
                    throw new System.Runtime.InteropServices.COMException(fex.Message);
                }
                catch (CommunicationException cex)
                {
                    // A lost connection triggers one re-login, but the statement is not repeated:
                    // it may have run before the connection dropped. The error goes to the client.
                    InicializaServer();
                    throw new COMException(cex.GetType().FullName + "  " + cex.Message);
                }
                catch (TimeoutException tsex)
                {
                    // A timeout gets the same single re-login, and the statement is not repeated.
                    InicializaServer();
                    throw new COMException(tsex.GetType().FullName + "  " + tsex.Message);
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                }
            }


        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel must be aborted, because Close on a faulted channel throws. A healthy
        /// channel is closed gracefully so the session can end normally, and aborted when Close
        /// fails because the connection is gone.
        /// </summary>
        public void Dispose()
        {
            // When com is null, Set_Appserver never ran and there is no channel to release.
            if (com != null)
            {
                if (((IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    // Close can fail with either a CommunicationException or a TimeoutException.
                    // Both fall back to Abort, so neither escapes Dispose.
                    try
                    {
                        ((IClientChannel)com).Close();
                    }
                    catch (CommunicationException)
                    {
                        ((IClientChannel)com).Abort();
                    }
                    catch (TimeoutException)
                    {
                        ((IClientChannel)com).Abort();
                    }
                }
            }
        }

    }
}
