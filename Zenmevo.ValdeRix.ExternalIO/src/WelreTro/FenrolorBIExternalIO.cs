/*
 * Writes BI reservation report rows into BIReports_Reservations over a caller-supplied connection,
 * one parameterized INSERT per item, and returns the input sequence unchanged. Each row is mapped
 * into an anonymous parameter object whose property names match the SQL's @ names. The anaesthesia
 * list is flattened into one comma-separated string on the way. The code opens no transaction, so
 * if a later item fails, rows inserted before it remain unless the caller wraps the call in one.
 */
using Dapper;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class FenrolorBIExternalIO
    {
        /// <summary>
        /// Owned by the caller; this class never opens or disposes it.
        /// </summary>
        IDbConnection Connection;

        public FenrolorBIExternalIO(IDbConnection connection)
        {
            Connection = connection;
        }

        public IEnumerable<ExternalBIReport> Insert(IEnumerable<ExternalBIReport> report)
        {
            foreach (var item in report)
            {
                // The column list and the VALUES list must stay in the same order and count. Each
                // @ name must match a property of the parameter object below.
                var query = @"
INSERT INTO [dbo].[BIReports_Reservations]
           ([Fecha]
           ,[Financiador]
           ,[Plan]
           ,[NroAfiliado]
           ,[Especialidad]
           ,[Cirujano]
           ,[Anestesista]
           ,[Anestesia]
           ,[Procedimiento]
           ,[INT_AMB]
           ,[Estado]
           ,[N_Ingreso]
           ,[HC]
           ,[Hora_Ingreso_a_QX]
           ,[Hora_Salida_de_QX]
           ,[Diferencia_Ingreso_Salida]
           ,[Hora_Primera_Incision]
           ,[Hora_de_cierre_de_incision]
           ,[Diferencia_Primera_incision_cierre]
           ,[Lugar]
           ,[Cant_Horas]
           ,[Matricula]
           ,[Sede]
           ,[Particular]
           ,[EsUrgente]
           ,[TipoPaciente]
           ,[Limpieza]
           ,[NombreCompleto]
           ,[Sexo]
           ,[Edad]
           ,[FechaNacimiento]
           ,[Dispositivos]
           ,[Consumibles]
           ,[Destino])
     VALUES
           (@Fecha
			,@Financiador
			,@Plan
			,@NroAfiliado
			,@Especialidad
			,@Cirujano
			,@Anestesista
			,@Anestesia
			,@Procedimiento
			,@INT_AMB
			,@Estado
			,@N_Ingreso
			,@HC
			,@Hora_Ingreso_a_QX
			,@Hora_Salida_de_QX
			,@Diferencia_Ingreso_Salida
			,@Hora_Primera_Incision
			,@Hora_de_cierre_de_incision
			,@Diferencia_Primera_incision_cierre
			,@Lugar
			,@Cant_Horas
			,@Matricula
			,@Sede
			,@Particular
			,@EsUrgente
			,@TipoPaciente
			,@Limpieza
			,@NombreCompleto
			,@Sexo
			,@Edad
			,@FechaNacimiento
			,@Dispositivos
			,@Consumibles
			,@Destino)";

                // Anestesia is joined with ", ", so ["General","Local"] becomes "General, Local"
                // and a null array becomes an empty string. The Cant_Horas column receives the
                // item's Cant_Minutos value.
                var param = new
                {
                    ID= item.ID,
                    Fecha = item.Fecha,
                    Financiador= item.Financiador,
                    Plan = item.Plan,
                    NroAfiliado = item.NroAfiliado,
                    Especialidad= item.Especialidad,
                    Cirujano= item.Cirujano,
                    Anestesista= item.Anestesista,
                    Anestesia= string.Join(", ",item?.Anestesia??new string[] { }),
                    Procedimiento= item.Procedimiento,
                    INT_AMB= item.INT_AMB,
                    Estado= item.Estado,
                    N_Ingreso= item.N_Ingreso,
                    HC= item.HC,
                    Hora_Ingreso_a_QX= item.Hora_Ingreso_a_QX,
                    Hora_Salida_de_QX= item.Hora_Salida_de_QX,
                    Diferencia_Ingreso_Salida= item.Diferencia_Ingreso_Salida,
                    Hora_Primera_Incision = item.Hora_Primera_Incision,
                    Hora_de_cierre_de_incision= item.Hora_de_cierre_de_incision,
                    Diferencia_Primera_incision_cierre= item.Diferencia_Primera_incision_cierre,
                    Lugar= item.Lugar,
                    Cant_Horas= item.Cant_Minutos,
                    Matricula= item.Matricula,
                    Sede= item.Sede,
                    Particular= item.Particular,
                    EsUrgente= item.EsUrgente,
                    TipoPaciente= item.TipoPaciente,
                    Limpieza= item.Limpieza,
                    NombreCompleto= item.NombreCompleto,
                    Sexo= item.Sexo,
                    Edad= item.Edad,
                    FechaNacimiento= item.FechaNacimiento,
                    Dispositivos= item.Dispositivos,
                    Consumibles= item.Consumibles,
                    Destino= item.Destino
                };

                // The INSERT returns no rows, so the Query<int> result is empty and discarded; the
                // call is used only to run the statement.
                Connection.Query<int>(query, param);
            }

            // Returns the same input sequence that was passed in, with no generated keys filled
            // in.
            return report;
        }
    }
}
