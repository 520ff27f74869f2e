using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix
{
    /// <summary>
    /// Outcome of an operation: whether it succeeded, a message (the error, or the warnings of a
    /// success), the content it produced and its state.
    /// </summary>
    public class Resultado
    {
        public enum Estado
        {
            /// <summary>
            /// The call was carried out; success tells what it answered.
            /// </summary>
            Correcto,
            FINALIZADO_OK,
            FINALIZADO_OK_CON_AVISOS,
            FINALIZADO_ERROR
        }

        public bool success { get; set; }
        public string mensaje { get; set; }
        public object contenido { get; set; }
        public Estado estado { get; set; }

        public void setOK()
        {
            success = true;
            estado = Estado.FINALIZADO_OK;
        }

        public void setOK(object contenido)
        {
            setOK();
            this.contenido = contenido;
        }

        /// <summary>
        /// A success that carries a warning in mensaje.
        /// </summary>
        public void setOKConAvisos(string aviso)
        {
            success = true;
            estado = Estado.FINALIZADO_OK_CON_AVISOS;
            mensaje = aviso;
        }

        /// <summary>
        /// The warnings go into mensaje one per line.
        /// </summary>
        public void setOKConListaDeAvisos(List<string> avisos)
        {
            setOKConAvisos(string.Join(Environment.NewLine, avisos));
        }

        public void setError(string error)
        {
            success = false;
            estado = Estado.FINALIZADO_ERROR;
            mensaje = error;
        }
    }

    /// <summary>
    /// Outcome with typed content; contenido is the same value the base class holds.
    /// </summary>
    public class Resultado<T> : Resultado
    {
        public new T contenido
        {
            get { return base.contenido is T valor ? valor : default(T); }
            set { base.contenido = value; }
        }

        /// <summary>
        /// Number of items the operation counted, where it counts any.
        /// </summary>
        public int cantidad { get; set; }
    }
}
