/*
 * Exposes a WCF service contract to COM clients: the KEd3teva class forwards each call to a
 * channel of ServiceReference.IKEd3tevaWCF and turns failures into COMException. Set_Appserver
 * builds the channel from two strings and keeps them, and ProgramLogin keeps the login input it
 * was last given. Both must run, in that order, before other calls, because every forwarding
 * method uses the channel field, which stays null until Set_Appserver. When a call fails with
 * CommunicationException, several methods call InicializaServer, which replays Set_Appserver and
 * ProgramLogin from the stored values, and then repeat the call once. Object arguments that carry
 * arrays are cast to object[] before forwarding, and some methods first replace DBNull with a
 * one-element array holding an empty string.
 */
namespace KEd3tevaBD
{
    using System.Runtime.InteropServices;
    using System;

    /// <summary>
    /// AutoDual lets COM callers reach the public methods both by late binding through the ProgId
    /// and by early binding through a generated class interface. The class implements IKEd3teva for
    /// the service-specific calls and Midas.IAppServer for the AS_ calls.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("KEd3tevaBD.KEd3teva"), ComVisible(true), Guid("708B04BD-6983-4D0A-8FE9-8BD019785A9F")]
    public class KEd3teva : IKEd3teva, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Current service proxy; it is null until Set_Appserver, replaced on each reconnect, and
        /// cast to IClientChannel to abort or close it.
        /// </summary>
        private ServiceReference.IKEd3tevaWCF com;
        /// <summary>
        /// Login input from the last ProgramLogin call, replayed by InicializaServer after a
        /// reconnect.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text of a replayed login, used as the COMException message when that login returns
        /// 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// The two strings last passed to Set_Appserver, kept so InicializaServer can rebuild the
        /// channel with the same values.
        /// </summary>
        private string g_valueA;
        private string g_valueB;
        /// <summary>
        /// Spanish notice added after the exception type name when a call times out or, in some
        /// methods, loses its connection; it tells the user that the inactivity time was exceeded
        /// and asks them to sign in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Forwards a delta to the service's apply-updates operation; ErrorCount and OwnerData come
        /// back through the channel's out and ref parameters.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // WCF faults, dropped connections and timeouts are turned into COMException because
                // the legacy COM client sees only HRESULT errors. The order of the catch blocks
                // matters: FaultException derives from CommunicationException, so it must be caught
                // first or it would trigger a reconnect.
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is replaced by DBNull.Value, which COM interop marshals as a Null
                // variant rather than Empty.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // After a dropped connection, the channel is rebuilt, the login is replayed and
                // the update is sent once more. An exception from this retry or from
                // InicializaServer leaves the method unconverted, because the later catch blocks
                // cover only the try block.
                this.InicializaServer();
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException exception)
            {
                // The server may have applied the delta already, so it is not sent again.
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                // Any other failure, including a null channel before Set_Appserver, is reported as
                // the exception type's full name followed directly by its message.
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataArray;
            // A DBNull argument becomes a one-element array holding an empty string; anything else
            // must already be an object[]. The cast sits outside the try, so an
            // InvalidCastException is not turned into a COMException.
            if (!(Data is DBNull))
            {
                dataArray = (object[]) Data;
            }
            else
            {
                dataArray = new object[] { "" };
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, dataArray);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnects and repeats the request once; a second failure propagates as thrown.
                this.InicializaServer();
                return this.com.AS_DataRequest(ProviderName, dataArray);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                // Unlike most AS_ calls, a lost connection here is not retried; only the
                // exception's message is reported.
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same reconnect-and-retry-once path as AS_DataRequest.
                this.InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The rebuilt channel gets one more attempt, and its result goes back to COM
                // unchanged.
                this.InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // Params is normalised to an object[] before the call: DBNull becomes "" and is then
            // wrapped as {""}, an existing array passes through unchanged, and any other value x
            // is wrapped as {x}.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] paramsArray;
            if (Params is object[])
            {
                paramsArray = (object[]) Params;
            }
            else
            {
                paramsArray = new object[] { Params };
            }
            try
            {
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                // On success the caller's ref Params is reset to an empty string, and whatever the
                // service wrote back into paramsArray is discarded.
                Params = "";
                return result;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike the other methods, a timeout here also triggers a reconnect and one
                // retry.
                this.InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                // A rebuilt channel gets one more attempt with the same row and request type.
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                // Lost connections are not retried here; the message is the exception type name,
                // two spaces and the inactivity notice.
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a non-array argument surfaces as a COMException
                // through the last catch.
                this.com.AsignaEmpresa((object[]) pDataIN);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // No reconnect is attempted here, and every failure becomes a COMException.
                return this.com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOutArray;
                this.com.BuscarPathProgramaArreglo((object[]) pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOutArray);
                // The typed out array is assigned to the object out parameter, so COM receives it
                // as a variant holding an array.
                pDataOUT = dataOutArray;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataOutArray;
                // Returns the service's integer result and passes its out array and error text
                // through.
                int result = this.com.EjecutarSQL((object[]) pDataIN, out dataOutArray, out pStError);
                pDataOUT = dataOutArray;
                return result;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                // A bad cast never gets here: it throws InvalidCastException in the try block and
                // is reported through the last catch.
                object[] dataOutArray;
                int result = this.com.EjecutarSQL((object[]) pDataIN, out dataOutArray, out pStError);
                pDataOUT = dataOutArray;
                return result;
            }
            catch (TimeoutException exception)
            {
                // The server may have run the statement already, so it is not sent again.
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataInArray;
            // DBNull input becomes {""}; any other value is cast outside the try, as in
            // AS_DataRequest.
            if (pDataIN is DBNull)
            {
                dataInArray = new object[] { "" };
            }
            else
            {
                dataInArray = (object[]) pDataIN;
            }
            try
            {
                object[] dataOutArray;
                int result = this.com.Generic(dataInArray, out dataOutArray);
                pDataOUT = dataOutArray;
                return result;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                // Generic does not reconnect; a lost connection is reported with the inactivity
                // notice.
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a non-array input is reported as a COMException.
                return this.com.GenerarRMT((object[]) pDataIN);
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel first and then replays the stored login, because the login must go
        /// over the new channel. Only a return value of 1 counts as failure. A login that hits a
        /// communication error or timeout gets 0 from ProgramLogin, so no exception is raised and
        /// the caller's retry goes ahead on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_valueA, this.g_valueB);
            if (1 == this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror))
            {
                throw new COMException(this.g_Txterror);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, so it is kept for replay even when this
                // login fails.
                this.g_data_in = p_data_in;
                object[] dataOutArray;
                int result = this.com.ProgramLogin((object[]) p_data_in, out dataOutArray, out p_txtError);
                p_data_out = dataOutArray;
                return result;
            }
            catch (System.ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (System.ServiceModel.CommunicationException exception)
            {
                // Communication errors and timeouts are not thrown. The method returns 0 with
                // p_data_out set to a boxed 0 and the exception message in p_txtError, so callers
                // must check those values themselves.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (Exception exception)
            {
                // Any other error, including a non-array p_data_in or a null channel, is thrown
                // with only its message.
                throw new COMException(exception.Message);
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            // The values are stored before the channel is built, so they are kept even if building
            // it throws.
            this.g_valueA = valueA;
            this.g_valueB = valueB;
            // Replaces the channel and aborts the old one, which a reconnect finds dropped.
            if (this.com != null)
            {
                ((System.ServiceModel.IClientChannel) this.com).Abort();
            }
            // A ServiceWrapper is built from the two strings, and its Channel becomes the proxy
            // used by every later call.
            this.com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKEd3tevaWCF>(valueA, valueB).Channel;
        }

        public void Dispose()
        {
            if (this.com != null)
            {
                System.ServiceModel.IClientChannel channel = (System.ServiceModel.IClientChannel) this.com;
                // A faulted WCF channel throws on Close, so it is aborted instead; otherwise Close
                // ends the session gracefully.
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                channel.Close();
            }
        }
    }

    /// <summary>
    /// COM-visible interface for the service-specific operations; the AS_ operations reach COM
    /// through Midas.IAppServer instead.
    /// </summary>
    [ComVisible(true), Guid("6CCBD752-ECE9-4237-8296-2E99B0E4F36C")]
    public interface IKEd3teva
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
