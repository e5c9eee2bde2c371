/*
 * Exposes a COM-visible object that forwards each call to a session-based WCF channel and turns
 * the service's errors into COMException for COM clients. Set_Appserver must run first, because
 * every other member uses the channel it creates. ProgramLogin keeps its input so that
 * InicializaServer can rebuild the channel and log in again. After a lost connection,
 * AS_ApplyUpdates, AS_GetRecords, AS_DataRequest, AS_GetProviderNames, AS_GetParams, AS_RowRequest
 * and EjecutarSQL reconnect and retry once, and three of them also retry after a timeout. The
 * other calls report the failure, and Dispose closes or aborts the current channel.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;

namespace KNmMreviBD
{
    /// <summary>
    /// The fixed GUID gives this interface a stable COM identity. KNmMrevi implements it together
    /// with IAppServer.
    /// </summary>
    [Guid("7A881902-3749-439F-B312-23EBE5368FE3"),
   ComVisible(true)]
    public interface IKNmMrevi
    {
        /// <summary>
        /// Stores the server and port and builds a new channel. Every other member fails with a
        /// null channel until this has run.
        /// </summary>
        void Set_Appserver(string servidor, string puerto);

        /// <summary>
        /// A return value of 1 is what makes InicializaServer stop a reconnect with an exception.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual exposes the class interface to COM for both early and late binding. The ProgId lets
    /// COM clients create the object by the name KNmMreviBD.KNmMrevi.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual),
    Guid("67476092-F685-4C81-AAEA-9F415098ACA9")]
    [ProgId("KNmMreviBD.KNmMrevi")]
    [ComVisible(true)]
    public class KNmMrevi : IKNmMrevi, IAppServer, IDisposable
    {
        /// <summary>
        /// This is a session channel, because the contract requires a session. A new one is created
        /// whenever Set_Appserver runs, including on every reconnect, and the old one is aborted.
        /// </summary>
        private ServiceReference.IKNmMreviWCF com;
        /// <summary>
        /// Holds the last login input given to ProgramLogin, so a reconnect can replay it on the
        /// new session.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of a re-login. Only g_Txterror is read afterwards, as the text of
        /// the exception.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// g_servidor and g_puerto keep the last Set_Appserver arguments so InicializaServer can
        /// rebuild the channel with the same values.
        /// </summary>
        private string g_servidor;
        private string g_puerto;
        /// <summary>
        /// User-facing notice appended to the exception type name when a call fails on a timeout or
        /// a lost connection without being retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// COM creation by ProgId needs a public parameterless constructor. No channel exists until
        /// Set_Appserver runs.
        /// </summary>
        public KNmMrevi()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the stored server and port, then logs in again with the stored
        /// login input. The new session needs the login before the retried call can run.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(this.g_servidor, this.g_puerto);
            // ProgramLogin returns 0 when it catches a connection failure or timeout. Only a
            // result of 1 from the service therefore stops the retry here.
            if (ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1)
            {
                throw new COMException(this.g_Txterror);
            }
        }

        #region Metodos AppServer
        public void Set_Appserver(string servidor, string puerto)
        {
            this.g_servidor = servidor;
            this.g_puerto = puerto;
            // The channel being replaced is aborted, as it may be faulted, so that its server
            // session does not stay open.
            if (this.com != null)
                ((System.ServiceModel.IClientChannel)this.com).Abort();
            this.com = new ServiceWrapper<ServiceReference.IKNmMreviWCF>(servidor, puerto).Channel;
        }

        /// <summary>
        /// Retries once after a lost connection or a timeout. On a retry, ErrorCount and OwnerData
        /// come from the second call.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object retorno;
            try
            {
                retorno = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull, which COM interop marshals as a null variant
                // instead of an empty one.
                return (retorno == null) ? System.DBNull.Value : retorno;
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                // FaultException is caught before CommunicationException because it derives from
                // it. A fault reported by the server therefore passes through with its message and
                // triggers no reconnect.
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // An exception from InicializaServer or from the retry leaves the method
                // unwrapped. Later catch clauses of the same try do not cover code inside a catch
                // block.
                InicializaServer();
                retorno = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (retorno == null) ? System.DBNull.Value : retorno;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                retorno = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (retorno == null) ? System.DBNull.Value : retorno;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }           
        }

        /// <summary>
        /// Normalises the COM arguments into the shapes the contract needs, then calls the service.
        /// Like AS_ApplyUpdates, it retries once after a lost connection or a timeout.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText,
            ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            if (Params is System.DBNull)
                Params = "";

            object[] a;
            // The contract takes object[], so a single value is wrapped. For example, DBNull
            // becomes "" and then {""}, 5 becomes {5}, and an existing array is passed as is.
            if (Params is object[])
                a = (object[])Params;
            else
            {
                a = new object[1];
                a[0] = Params;
            }
            object retorno;
            try
            {
                retorno = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref a, ref OwnerData);
                // The caller's Params is set to an empty string after success. Anything the
                // service writes back through a does not reach the caller.
                Params = "";
                return retorno;   
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                retorno = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref a, ref OwnerData);
                Params = "";
                return retorno; 
            }
            catch (TimeoutException)
            {
                InicializaServer();
                retorno = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref a, ref OwnerData);
                Params = "";
                return retorno; 
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] mydata;

            // DBNull becomes a one-element array holding "". Any other value that is not an
            // object[] fails the cast below, outside the try, and reaches the caller as a plain
            // InvalidCastException.
            if (Data is System.DBNull)
            {
                mydata = new object[1];
                mydata[0] = "";
            }
            else
                mydata = (object[])Data;

            try
            {
                return this.com.AS_DataRequest(ProviderName, mydata);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, mydata);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects and retries once after a lost connection only. Timeouts and other errors
        /// become COMException.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as AS_GetProviderNames. OwnerData comes from the retried call when a
        /// reconnect happens.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Does not reconnect on either a lost connection or a timeout. A lost connection is
        /// reported with the channel's own message rather than Message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #region Metodos propios de KNmMrevi

        /// <summary>
        /// A channel failure or a timeout is reported through the out parameters and a result of 0,
        /// not as an exception. InicializaServer relies on this when it calls this method.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast and the call, so it is kept even when the
                // login fails.
                this.g_data_in = p_data_in;

                // The cast is inside the try, so a non-array input ends up as a COMException
                // carrying only the cast's message.
                object[] arrayIn = (object[])p_data_in;

                object[] arrayOut;

                int retorno = this.com.ProgramLogin(arrayIn, out arrayOut, out p_txtError);
                p_data_out = arrayOut;

                return retorno;
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                // The out parameters must be assigned before returning, so p_data_out is set to 0
                // and the error text goes to p_txtError.
                p_data_out = 0;
                p_txtError = excom.Message;
                return 0;
            }
            catch (TimeoutException extime)
            {
                p_data_out = 0;
                p_txtError = extime.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull is sent as {""}. The cast for other values runs outside the try, so a non-array
        /// input is not wrapped. No failure here triggers a reconnect.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrayIn;

            if (pDataIN is System.DBNull)
            {
                arrayIn = new object[1];
                arrayIn[0] = "";
            }
            else
                arrayIn = (object[])pDataIN;

            try
            {
                object[] arrayOut;
                // The out array is passed back to COM as an object.
                int retorno = this.com.Generic(arrayIn, out arrayOut);
                pDataOUT = arrayOut;
                return retorno;
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Failures are not retried. The type name and the text are joined with two spaces, as in
        /// the methods below.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the code to the service with no conversion. Errors follow the same two-space
        /// format and are never retried.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The program array is cast inside the try, so a non-array input becomes a COMException.
        /// The returned array goes back through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrayIn = (object[])pArrPrograma;
                object[] arrOut;
                this.com.BuscarPathProgramaArreglo(arrayIn, pStParams, pStTipUsua, pStCodUsua, out arrOut);
                pDataOUT = arrOut;
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged and does not reconnect.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrayIn = (object[])pDataIN;
                return this.com.GenerarRMT(arrayIn);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input as object[] and does not reconnect on failure.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arrayIn = (object[])pDataIN;
                this.com.AsignaEmpresa(arrayIn);
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException excom)
            {
                throw new COMException(excom.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException extime)
            {
                throw new COMException(extime.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// This is one of the three calls that reconnect after a timeout as well as after a lost
        /// connection, along with AS_ApplyUpdates and AS_GetRecords. The SQL may be sent twice if
        /// the first attempt reached the server before the connection failed.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrayIn = (object[])pDataIN;
                object[] arrOut;
                int retorno = this.com.EjecutarSQL(arrayIn, out arrOut, out pStError);
                pDataOUT = arrOut;
                return retorno;
            }
            catch (System.ServiceModel.FaultException exFault)
            {
                throw new COMException(exFault.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // arrayIn is scoped to the try block, so the input is cast again here for the
                // retry. On the retry path, pStError and pDataOUT come only from the second call.
                InicializaServer();
                object[] arrayIn2 = (object[])pDataIN;
                object[] arrOut2;
                int retorno2 = this.com.EjecutarSQL(arrayIn2, out arrOut2, out pStError);
                pDataOUT = arrOut2;
                return retorno2;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] arrayIn2 = (object[])pDataIN;
                object[] arrOut2;
                int retorno2 = this.com.EjecutarSQL(arrayIn2, out arrOut2, out pStError);
                pDataOUT = arrOut2;
                return retorno2;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }     
        }
        #endregion

        #region IDisposable Members
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            if (this.com != null)
            {
                // The channel is a WCF proxy, so it can be treated as IClientChannel to read its
                // State and to close it.
                System.ServiceModel.IClientChannel channel = (System.ServiceModel.IClientChannel)this.com;
                // Calling Close on a faulted channel throws, so a faulted channel is aborted
                // instead. Channels replaced by earlier reconnects were aborted by Set_Appserver.
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
        #endregion
    }
}
