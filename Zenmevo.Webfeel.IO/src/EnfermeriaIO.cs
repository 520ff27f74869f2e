/*
 * Reads a patient's nursing acts. GetControlMedicacion and GetControlEnfermeria each build a WHERE
 * clause that filters by participation type, patient role and a day range taken from each act's
 * XML, then pass it with parameters to HaceGet. HaceGet appends that clause to a shared SELECT
 * over Act, Participation and ActType. It runs the query through Dapper on the IO base's
 * connection and optional transaction, and folds the rows into one Act per ActID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MRM=Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class EnfermeriaIO : IO
    {
        public EnfermeriaIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        public IEnumerable<MRM.Act> HaceGet(string clausulaWhere, object pars = null)
        {

          // The caller's clause is concatenated straight after the last JOIN, so it must start
          // with whitespace and may use the aliases Act, P and ActType.
          var sql = @"
SELECT
	  Act.[ActID]
      ,Act.[ActConsolidatedXML]
      ,cast(Act.[ActDateFrom] as datetime)		ActDateFrom
      ,cast(Act.[ActDateTo] as datetime)		ActDateTo
      ,Act.[ActMood]
      ,Act.[ActTypeID]
      ,Act.[XSDPath]
      ,cast(Act.[ExternalAct] as int)			ExternalAct
      ,cast(Act.[CreationDT] as datetime)		CreationDT
      ,cast(Act.[LastUpdateDT] as datetime)		LastUpdateDT
      ,Act.[TXTData]
      ,Act.[XMLData]
      --,[ActSequenceID]
	  ,ActType.ActTypeID
	  ,ActType.ActTypeDesc
	  ,ActType.ActTypeSchema
	  ,ActType.ID_estado_registro		EstadoRegistroID
	  ,ActType.TipoEstudio
	  ,ActType.Material
	  ,ActType.Nombre
	  ,ActType.Categoria
	  ,ActType.Historico
	  ,ActType.ActoUnico
FROM Act 
INNER JOIN
	Participation P
ON
	P.ActID	= Act.ActID
LEFT JOIN 
	ActType 
ON 
	ActType.ActTypeID = Act.ActTypeID
" +clausulaWhere;


            // Keyed by ActID because the join with Participation can return the same act on
            // several rows; the callback keeps the first instance and reuses it for the later
            // rows.
            Dictionary<string, MRM.Act> actos = new Dictionary<string, MRM.Act>();
            DapperIO.Query<MRM.Act, MRM.ActType, MRM.Act>(
                _connection,
                sql,
                (_acto, _actType) =>
                {
                    MRM.Act a;
                    if (!actos.TryGetValue(_acto.ActID, out a))
                    {
                        a = _acto;
                        a.Participation = new List<MRM.Participation>();
                        actos.Add(a.ActID, a);
                    }
                    // Because of the LEFT JOIN, an act with no type gives a null ActType here, and
                    // any ActType already set on the act is left as it is.
                    if (_actType != null)
                    {
                        a.ActType = _actType;
                    }
                    return a;

                },
                param: pars,
                transaction: _transaction,
                splitOn: "ActTypeID"
                );

            return actos.Values.AsEnumerable();

        }


        public IEnumerable<Models.Act> GetControlMedicacion(int PacEntRoleID, DateTime desde, DateTime hasta)
        {

          // Type 20 marks medication checks. The lower bound drops the time of desde, while the
          // upper bound compares the Dia date as midnight of that day against hasta as given.
          var cw = @"
WHERE
	P.ParticipationType = 20
AND	
	P.EntRoleID =  @PacERID
AND
	 CAST(Act.XMLData.value('(ControlMedicacion/Dia)[1]', 'varchar(256)') AS DATE) >= CAST(@Desde AS DATE)
AND
     CAST(Act.XMLData.value('(ControlMedicacion/Dia)[1]', 'varchar(256)') AS DATE) <= @Hasta";

            return HaceGet(cw, new { PacERID = PacEntRoleID, Desde = desde, Hasta = hasta });


        }

        public IEnumerable<Models.Act> GetControlEnfermeria(int PacEntRoleID, DateTime desde, DateTime hasta)
        {

          // Same filter as GetControlMedicacion, but with participation type 21 and the
          // ControlEnfermeria root element.
          var cw = @"
WHERE
	P.ParticipationType = 21
AND	
	P.EntRoleID =  @PacERID
AND
	 CAST(Act.XMLData.value('(ControlEnfermeria/Dia)[1]', 'varchar(256)') AS DATE) >= CAST(@Desde AS DATE)
AND
     CAST(Act.XMLData.value('(ControlEnfermeria/Dia)[1]', 'varchar(256)') AS DATE) <= @Hasta";

            return HaceGet(cw, new { PacERID = PacEntRoleID, Desde = desde, Hasta = hasta });
        }






    }
}
