/*
 * Plain data models for the SGH side of this integration, almost all auto-properties that other
 * code fills and reads. Most types plug into shared external interfaces or base classes
 * (IExternalBono, ExternalCobertura, IExternalAgenda, IExternalReceso, ExternalPatient,
 * ExternalTurno, ExternalBIReport), so callers can hold them as the general type and cast back, as
 * TurnosSGHExternalIO does with TurnoSGH. Only three members compute anything: BonoSGH derives an
 * IVA code and an authorization alias, and PacienteSGH copies its clinical-history number into the
 * inherited ID. The quota rule types nest as rule, periods, scopes, inclusions and exclusions.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro.Models
{
    public class BonoSGH : IExternalBono
    {

        public string ID { get; set; }
        /// <summary>
        /// Nullable; TurnosSGHExternalIO.ConfirmarTurno reads CodNum from the bono it gets back and
        /// passes it as is into the cita update, so a null here reaches that update.
        /// </summary>
        public int? CodNum { get; set; }
        public string CodAlfanum { get; set; }
        public string CodAutorizacion { get; set; }
        public string CondIVA { get; set; }
        /// <summary>
        /// ImportePaciente and p_importe_paciente are separate stored values; setting one leaves
        /// the other unchanged.
        /// </summary>
        public decimal? ImportePaciente { get; set; }
        public int p_empsuc  { get; set; }
        public int p_servicio_comprobante  { get; set; }
        public int p_obra_social  { get; set; }
        public string p_planes  { get; set; }
        public string p_nro_afiliado  { get; set; }
        /// <summary>
        /// Derived and read-only: only an exact, case-sensitive match against one of the listed
        /// CondIVA strings gives 1, and anything else gives 2. Example: "E-EXENTO" gives 1, while
        /// "exento", an empty string or null gives 2.
        /// </summary>
        public int p_condicion_iva {
            get
            {
                if (CondIVA == "1" || CondIVA =="E" || CondIVA == "EXNT" || CondIVA == "NO GRAV" || CondIVA == "OBLIGATORIO" || CondIVA == "EXNT" || CondIVA == "E-EXENTO")
                {
                    return 1;
                }
                else
                {
                    return 2; 
                }
            }

        }
        public int p_codigo_especialidad  { get; set; }
        public string p_ticket { get; set; }
        public int? p_ticket_id { get; set; }
        public string p_historia_clinica  { get; set; }
        public string p_apellido_nombre  { get; set; }
        public string p_nro_doc  { get; set; }
        /// <summary>
        /// Read-only alias of CodAutorizacion with no setter, so the value can only be set through
        /// CodAutorizacion.
        /// </summary>
        public string p_id_autorizacion
        {
            get { return CodAutorizacion; } 
        }
        public string p_servicio_bono  { get; set; }
        public int p_numero_bono  { get; set; }
        public int p_renglon_bono  { get; set; }
        public decimal? p_importe_paciente  { get; set; }
        public string p_estado  { get; set; }
        public string p_tipo_factura  { get; set; }
        public int? p_centro_factura  { get; set; }
        public string p_letra_factura  { get; set; }
        public int? p_numero_factura  { get; set; }
        public int? return_value { get; set; }
        public string p_codigo_prestacion { get; set; }
        public string p_cantidad { get; set; }
        public string p_fecha_prestacion { get; set; }
        public int p_matricula_efector { get; set; }
        public decimal? p_deposito { get; set; }
        public string p_prestacion_medicamento { get; set; }
    }

    public class EspecialidadSGH : ExternalCobertura
    {
        public string especialidad { get; set; }
        public string especialidad_homo { get; set; }
        public string espe_descri_homo { get; set; }
    }

    public class MedicosHorariosSGH : IExternalAgenda
    {
        public int empsuc { get; set; }
        public int matricula { get; set; }
        public int codigo_especialidad { get; set; }
        /// <summary>
        /// codigo_especialidad is a required int while the second and third codes are nullable, so
        /// a row carries one to three specialties; the same layout repeats in
        /// MedicosRestriccionesSGH.
        /// </summary>
        public int? codigo_especialidad2 { get; set; }
        public int? codigo_especialidad3 { get; set; }
        public int dia_semana { get; set; }
        public DateTime fechahora_inicio { get; set; }
        public DateTime fechahora_fin { get; set; }
        public int frecuencia { get; set; }
        public string consultorio { get; set; }
        public int sobre_turnos { get; set; }
        public DateTime fechahora_inicio_con { get; set; }
        public DateTime fechahora_fin_con { get; set; }
    }

    public class MedicosRestriccionesSGH : IExternalReceso
    {
        public int empsuc { get; set; }
        public int matricula { get; set; }
        public int codigo_especialidad { get; set; }
        public int? codigo_especialidad2 { get; set; }
        public int? codigo_especialidad3 { get; set; }
        public DateTime fechahora_inicio { get; set; }
        public DateTime fechahora_fin { get; set; }
        public int motivo { get; set; }
        public string clave { get; set; }
    }

    /// <summary>
    /// Adds no members; it only gives ExternalBIReport a concrete type in this namespace.
    /// </summary>
    public class FenrolorBIReport : ExternalBIReport
    { 
    }

    public class PacienteSGH : ExternalPatient 
    {

        private int Historia_Clinica;
        /// <summary>
        /// The setter writes both the backing field and the inherited ID, so assigning the history
        /// number also sets ID; the getter reads only the backing field, so a later direct change
        /// to ID does not show here.
        /// </summary>
        public int historia_clinica { 
            get { 
                  return Historia_Clinica;
                } 
            set {
                ID = value;
                Historia_Clinica = value; 
            }
        }
        public int doc_tipo { get; set; }
        public int nro_doc { get; set; }
        public string doc_part { get; set; }
        public string nro_part { get; set; }
        public string pis_part { get; set; }
        public string dto_part { get; set; }
        public string pos_part { get; set; }
        public string tel_part { get; set; }
        public string telefono2 { get; set; }
        public string loc_part { get; set; }
        public string email { get; set; }
        public DateTime fecha_movimiento { get; set; }
        
        public int cobertura_id { get; set; }
        public string cobertura_descrip { get; set; }
        public string planes { get; set; }
        public string nro_afiliado { get; set; }
        public int condicion_iva { get; set; }
        public string tipo_factura { get; set; }
        public string CUIT_CUIL { get; set; }
    }

    /// <summary>
    /// The three lists are not initialized, so each stays null until a caller assigns it.
    /// </summary>
    public class RestriccionTurno
    {
        public int IDRegla { get; set; }
        public int CoberturaID { get; set; }
        public List<RestriccionTurnoPeriodo> Periodos { get; set; }
        public List<RestriccionTurnoInclusion> Inclusiones { get; set; }
        public List<RestriccionTurnoExclusion> Exclusiones { get; set; }
    }
    public class RestriccionTurnoPeriodo
    {
        public int IDPeriodo { get; set; }
        public DateTime FechaDesde { get; set; }
        public DateTime FechaHasta { get; set; }
        public int CantPermitida { get; set; }
        /// <summary>
        /// CantPermitida and CantidadOcupada are independent stored counts; nothing in this type
        /// compares them.
        /// </summary>
        public int CantidadOcupada { get; set; }
        public List<RestriccionTurnoScope> Scopes { get; set; }
    }
    public class RestriccionTurnoScope
    {
        public int IDScope { get; set; }
        public int RoleID { get; set; }
        public string EntityID { get; set; }
    }
    public class RestriccionTurnoInclusion
    {
        public int IDInclusion { get; set; }
        public int? RoleID { get; set; }
        public int? EntRoleID { get; set; }
        public string EntityID { get; set; }
    }
    public class RestriccionTurnoExclusion
    {
        public int IDExclusion { get; set; }
        public int? RoleID { get; set; }
        public int? EntRoleID { get; set; }
        public string EntityID { get; set; }
    }

    /// <summary>
    /// Every member is nullable, so any of these result values may be absent.
    /// </summary>
    public class ResultadoTurnoSGH
    {
        public decimal? p_id_turno { get; set; }
        public decimal? p_cdout { get; set; }
        public string p_txout { get; set; }
        public int? return_value { get; set; }
    }

    /// <summary>
    /// Among its numeric fields only nro_cobertura is nullable, so the others read 0 when never
    /// set, and fecha_turno and fecha read DateTime.MinValue.
    /// </summary>
    public class TurnoSGH : ExternalTurno
    {
        public int    id_turno { get; set; }
        public int     empsuc { get; set; }
        public int     matricula { get; set; }
        public int     codigo_especialidad { get; set; }
        public int     historia_clinica { get; set; }
        public string  nro_doc { get; set; }
        public int?    nro_cobertura { get; set; }
        public DateTime fecha_turno { get; set; }
        public DateTime fecha { get; set; }
        public string  ausencia_presencia { get; set; }
        public int     obra_social { get; set; }
        public string  planes { get; set; }
        public string  nro_afiliado { get; set; }
        public string  apellido_nombre { get; set; }
        public string  telefono { get; set; }
        public string  email { get; set; }
        public string  telefono2 { get; set; }
        public string  consultorio { get; set; }
        public int     id_motivo_baja { get; set; }

    }
}
