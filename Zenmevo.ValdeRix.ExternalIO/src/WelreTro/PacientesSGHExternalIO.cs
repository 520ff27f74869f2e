/*
 * Adapts the generic patient interface to SGH. Each implemented operation creates a fresh
 * PacienteSGHIO over the inherited Connection and delegates to it. Document types are converted to
 * SGH codes before a search, and patients are cast to PacienteSGH for insert and update.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class PacientesSGHExternalIO : PacientesExternalIO
    {
        public PacientesSGHExternalIO(IDbConnection connection) : base(connection)
        {
            
        }
        public override IEnumerable<ExternalPatient> SearchPacienteByDoc(string tipoDoc, string nroDoc)
        {
            // Converts the platform's document type to the SGH code. ToString is needed because
            // the SGH search takes the code as a string.
            tipoDoc = TipoDocConverter.TipoDocIO.GetSGH(tipoDoc).ToString();
            var pacienteIO = new PacienteSGHIO(Connection);
            return pacienteIO.SearchPacienteByDoc(tipoDoc, nroDoc);
        }

        public override int InsertPaciente(ExternalPatient paciente)
        {
            var pacienteIO = new PacienteSGHIO(Connection);
            // The patient must be a PacienteSGH; any other ExternalPatient throws
            // InvalidCastException.
            return pacienteIO.InsertPaciente((WelreTro.Models.PacienteSGH)paciente);
        }

        public override void UpdatePaciente(ExternalPatient paciente)
        {
            var pacienteIO = new PacienteSGHIO(Connection);
            pacienteIO.UpdatePaciente((WelreTro.Models.PacienteSGH)paciente);
        }

        /// <summary>
        /// PacienteSGHIO reads coverages only as part of the patient record.
        /// </summary>
        public override IEnumerable<CoberturaPaciente> GetCoberturasByDoc(string tipoDoc, string nroDoc)
        {
            throw new NotImplementedException();
        }

        public override Paciente GetPacienteByCita(string CitaID)
        {
            throw new NotImplementedException();
        }

        public override ExternalPatient Get(object ExternalID)
        {
            if (ExternalID == null)
                throw new ArgumentNullException("ExternalID");
            // ExternalID must be a string that holds an integer. A boxed int fails the cast, and
            // non-numeric text throws FormatException.
            int externalIntID = int.Parse((string)ExternalID);

            var pacienteIO = new PacienteSGHIO(Connection);
            return pacienteIO.Get(externalIntID);
        }
    }
}
