using System;
using System.Runtime.InteropServices;

namespace KNmIdomiBD
{
    /// <summary>
    /// COM callers bind to this interface by its Guid and member order. Append new members at the
    /// end only.
    /// </summary>
    [ComVisible(true)]
    [Guid("0403131B-5229-42DB-B46F-94EA2E5258A9")]
    public interface IKNmIdomi
    {
        /// <summary>
        /// Call this before any other member. Until it runs, the channel is null. valueA is the
        /// application server's host and valueB its TCP port.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(Object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(Object pDataIN);

        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(Object pDataIn, out object pDataOut, out string pStError);
        int Progreso(Object pDataIn, out object pDataOut, out string pStError);
    }
}
