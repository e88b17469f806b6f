/*
 * Exposes a COM class that forwards each call to a sessionful WCF application server channel. It
 * turns COM variants such as DBNull or single values into the object arrays the contract expects,
 * and turns most failures into a COMException. A caller first sets host and port, then logs in;
 * both inputs are kept in fields so that a lost session can be rebuilt. On a communication or
 * timeout error, several operations rebuild the channel, replay the stored login and retry once,
 * while the others report the inactivity message. Dispose releases the current channel.
 */
using System;
using System.Runtime.InteropServices;

using System.ServiceModel;

using KactusDiscovery;

namespace KNmIdomiBD
{
    /// <summary>
    /// COM clients create this class by its ProgId and reach the server only through the channel in
    /// com. The contract requires a session, which is why a reconnect must also repeat the login.
    /// </summary>
    [Guid("E6AC93DE-07EF-4133-957E-00A880F40D5B")]
    [ProgId("KNmIdomiBD.KNmIdomi")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class KNmIdomi : IKNmIdomi, Midas.IAppServer, IDisposable
    {    
        /// <summary>
        /// Proxy for the current server session; null until Set_Appserver runs and replaced on each
        /// reconnect, so code here must always read it fresh rather than keep a copy.
        /// </summary>
        ServiceReference.IAppServerWcf com;
        /// <summary>
        /// Text reported for communication or timeout errors in calls that do not reconnect; it
        /// asks the user to log in again after inactivity.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// g_data_in keeps the last login input for replay by InicializaServer; g_data_out and
        /// g_Txterror only receive the outputs of that replayed login.
        /// </summary>
        object g_data_in, g_data_out;
        string g_Txterror, g_host, g_port;

        /// <summary>
        /// Connects nothing; COM activation needs this public parameterless constructor, so
        /// Set_Appserver and then ProgramLogin must follow before any server call.
        /// </summary>
        public KNmIdomi()
        { 
        }

        /// <summary>
        /// Rebuilds the channel from the stored host and port and repeats the last login, so it
        /// relies on Set_Appserver and ProgramLogin having run before. ProgramLogin returns 1 both
        /// for a refused login and for a transport error, so either case ends here in a
        /// COMException with that error text, and the caller's retry is never reached.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }
     
        /// <summary>
        /// Each call replaces the channel. The earlier one is aborted here, as it may be faulted or
        /// still waiting on a timed-out call, and only the current channel is released by Dispose.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            // Kept so InicializaServer can rebuild the same endpoint after a lost connection.
            g_host = valueA; g_port = valueB;
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<ServiceReference.IAppServerWcf>(valueA, valueB).Channel;
        }

        /// <summary>
        /// Catch order matters: FaultException derives from CommunicationException, so it must be
        /// caught first. A server-side fault is rethrown without retrying, while a transport error
        /// or timeout leads to one reconnect and a single retry. A failure on that retry is not
        /// caught here and leaves the method unwrapped.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object ObjResult;
            try
            {
                ObjResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value so the COM caller receives a Null variant
                // rather than an empty reference.
                return ObjResult == null ? DBNull.Value : ObjResult;                
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                // The reconnect has to come first because the old channel is faulted or still
                // holds the timed-out call, and the new session has no login until it is replayed.
                InicializaServer();
                ObjResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return ObjResult == null ? DBNull.Value : ObjResult;  
            }
            catch (TimeoutException)
            { 
                InicializaServer();
                ObjResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return ObjResult == null ? DBNull.Value : ObjResult;  
            }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Normalises COM arguments before calling: a null CommandText becomes an empty string, and
        /// Params always reaches the server as an object array. For example DBNull gives {""}, the
        /// value 5 gives {5}, and an array is passed as it is. On success the Params handed back to
        /// the caller is "", not the array the server may have changed.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";
            object[] swParams;
            if (Params is object[] && !(Params is DBNull))
                swParams = (object[])Params;
            else
            {
                swParams = new object[1];
                swParams[0] = Params;
            }
            object ObjResult;
            try
            {
                ObjResult= com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref swParams, ref OwnerData);                
                Params = ""; return ObjResult;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException)
            { 
                InicializaServer();
                ObjResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref swParams, ref OwnerData);
                Params = ""; return ObjResult; 
            }
            catch (TimeoutException )
            {
                InicializaServer();
                ObjResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref swParams, ref OwnerData);
                Params = ""; return ObjResult; 
            }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }
     
        /// <summary>
        /// Data other than DBNull must already be an object array. The cast runs before the try, so
        /// any other value raises an InvalidCastException that is not turned into a COMException.
        /// DBNull is sent as {""}. Only a communication error reconnects and retries; a timeout
        /// reports the inactivity message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] swDataRequest;

            if (!(Data is DBNull))
                swDataRequest = (object[])Data;
            else
            {
                swDataRequest = new object[1];
                swDataRequest[0] = "";
            }

            try
            { return com.AS_DataRequest(ProviderName, swDataRequest); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException )
            { 
                InicializaServer();
                return com.AS_DataRequest(ProviderName, swDataRequest); 
            }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Like AS_GetParams and AS_RowRequest, this reconnects and retries once on a communication
        /// error only; a timeout is reported with the exception type name followed by the
        /// inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            { return com.AS_GetProviderNames(); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException)
            { 
                InicializaServer();
                return com.AS_GetProviderNames(); 
             }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            { return com.AS_GetParams(ProviderName, ref OwnerData); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException)
            { 
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData); 
            }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            { return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException )
            { 
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); 
            }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Never reconnects: a communication error comes back as a COMException with the transport
        /// message, and a timeout with the inactivity message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            { com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }
        
        /// <summary>
        /// Stores the input first, so that InicializaServer can replay the same credentials later.
        /// A transport error here is returned as 1, a failed login, with its message instead of
        /// being thrown, so that InicializaServer does not retry without a session. A cast
        /// failure on non-array input goes to the generic catch.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so even a login that fails keeps this input
                // for a later replay.
                g_data_in = p_data_in;
                object[] paData = (object[])p_data_in;
                object[] pdataOUT;
                // The server's return code is passed back unchanged; InicializaServer treats 1 as
                // a failed login.
                int retorno = com.ProgramLogin(paData, out pdataOUT, out p_txtError);
                p_data_out = pdataOUT;
                return retorno;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { p_data_out = 0; p_txtError = ex.Message; return 1; }
            catch (TimeoutException ex)
            { p_data_out = 0; p_txtError = ex.Message; return 1; }
            catch (Exception ex)
            { throw new COMException(ex.Message); }
        }

        /// <summary>
        /// DBNull is sent as {""}; any other value must be an object array, and since that cast is
        /// outside the try, a wrong type escapes as an InvalidCastException. No reconnect is tried:
        /// transport errors and timeouts both report the inactivity message.
        /// </summary>
        public int Generic(Object pDataIN, out object pDataOUT)
        {
            object[] paData;
            if (!(pDataIN is DBNull))
                paData = (object[])pDataIN;
            else
            {
                paData = new object[1];
                paData[0] = "";
            }
            try
            {
                object[] pdataOUT;
                int retorno = com.Generic(paData, out pdataOUT);
                pDataOUT = pdataOUT;
                return retorno;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Like the calls after it, this never reconnects; transport errors and timeouts both
        /// report the exception type name, two spaces and the inactivity message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            { return com.BuscarFechaServidor(); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            { com.ActualizarSalidas(pStCodProg); }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// The cast sits inside the try, so a non-array pArrPrograma reaches the generic catch and
        /// comes back as a COMException. The same holds for GenerarRMT and AsignaEmpresa.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pArrProg = (object[])pArrPrograma;
                object[] pdataOUT;
                com.BuscarPathProgramaArreglo(pArrProg, pStParams, pStTipUsua, pStCodUsua, out pdataOUT);
                pDataOUT = pdataOUT;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                object[] paData = (object[])pDataIN;
                return com.GenerarRMT(paData);
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                object[] paData = (object[])pDataIN;
                com.AsignaEmpresa(paData);
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex)
            { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Recovers like AS_ApplyUpdates. paData is cast again in each retry path because the
        /// compiler does not treat the assignment inside the try as definite there. A non-array
        /// input fails at the first cast and goes to the generic catch, never to a retry.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] paData;
            object[] pdataOUT;
            int retorno;


            try
            { paData = (object[])pDataIN;
                retorno = com.EjecutarSQL(paData, out pdataOUT, out pStError);
                pDataOUT = pdataOUT;
                return retorno;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }

            catch (CommunicationException)
            {
                InicializaServer();
                paData = (object[])pDataIN;
                retorno = com.EjecutarSQL(paData, out pdataOUT, out pStError);
                pDataOUT = pdataOUT;
                return retorno;
            }
            catch (TimeoutException )
            {
                InicializaServer();
                paData = (object[])pDataIN;
                retorno = com.EjecutarSQL(paData, out pdataOUT, out pStError);
                pDataOUT = pdataOUT;
                return retorno;
            }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// A transport error or timeout is not retried. It returns 0 with pDataOut set to 0 and the
        /// exception text in pStError, so the caller can tell this case apart only by pStError.
        /// </summary>
        public int Procesar(Object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] paData = (object[])pDataIn;
                object[] pdataOUT;
                int retorno = com.Procesar(paData, out pdataOUT, out pStError);
                pDataOut = pdataOUT;
                return retorno;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            //  Como en esta llamada se mantiene la comunicación mientras se realiza el progreso
            //      en caso de corte, debe hacer el return del resultado.
            catch (CommunicationException ex)
            { pDataOut = 0; pStError = ex.Message; return 0; }
            catch (TimeoutException ex)
            { pDataOut = 0; pStError = ex.Message; return 0; }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Unlike Procesar, this recovers the way EjecutarSQL does: reconnect, replay the login,
        /// then call again with the same input.
        /// </summary>
        public int Progreso(Object pDataIn, out object pDataOut, out string pStError)
        {
            object[] paData;
            object[] pdataOUT;
            int retorno;


            try
            {
                paData = (object[])pDataIn;
                retorno = com.Progreso(paData, out pdataOUT, out pStError);
                
                pDataOut = pdataOUT;
                return retorno;
            }
            catch (FaultException ex)
            { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                paData = (object[])pDataIn;
                retorno = com.Progreso(paData, out pdataOUT, out pStError);
                
                pDataOut = pdataOUT;
                return retorno;
            }
            catch (TimeoutException )
            {
                InicializaServer();
                paData = (object[])pDataIn;
                retorno = com.Progreso(paData, out pdataOUT, out pStError);
                pDataOut = pdataOUT;
                return retorno;
            }
            catch (Exception ex)
            { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Close on a faulted WCF channel throws, so a faulted channel is aborted instead. Only the
        /// current channel is released, since Set_Appserver has already aborted any earlier one.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (!(((IClientChannel)com).State == CommunicationState.Faulted))
                    ((IClientChannel)com).Close();
                else
                    ((IClientChannel)com).Abort();
            }
        }
    }
}
