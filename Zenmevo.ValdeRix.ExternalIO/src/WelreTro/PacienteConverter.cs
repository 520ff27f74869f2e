/*
 * Converts patients both ways between the Webfeel Paciente model and the SGH PacienteSGH record.
 * When a connection is given, insurer and plan are resolved through the Webfeel IO classes by
 * their external IDs under the empresa. Document types go through TipoDocConverter.TipoDocIO,
 * which throws BusinessException for any code it does not know. The address is flattened into one
 * space-joined Direccion on the way in and split back into street, number, floor and apartment on
 * the way out. The clinical history number travels as an external ID of type "HC".
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel;
using static Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class PacienteConverter
    {
        /// <summary>
        /// Builds a Webfeel patient from an SGH record. Names and SurNames are copied; a record
        /// read from SGH carries the whole apellido_nombre in SurNames and leaves Names null.
        /// Coverage is attached only when a connection is given and both insurer and plan resolve.
        /// </summary>
        public static Paciente Convertir(PacienteSGH pacienteSGH, IDbConnection webfeelConnection, IDbTransaction transaction = null)
        {
            var paciente = new Paciente(Roles.Paciente)
            {
                Names = pacienteSGH.Names,
                SurNames = pacienteSGH.SurNames,
                Sexo = pacienteSGH.Sexo,
                DOB = pacienteSGH.DOB
            };

            // A historia_clinica of zero or less adds no "HC" external ID. The reverse overload
            // then reads it back as 0.
            if (pacienteSGH.historia_clinica > 0)
            {
                paciente.ExternalIDs.Add(new EntityRelationExternalID
                {
                    ExternalIdType = "HC",
                    ExternalID = pacienteSGH.historia_clinica.ToString(),
                    EntityID = pacienteSGH.EmpresaID
                });
            }
            // GetWebfeel throws BusinessException for any doc_tipo outside 0–3 and 5–7, for
            // example 4, so such a record cannot be converted at all. The document number is
            // stored as text.
            paciente.Documentos.Add(new GenericIdentifier { Type = TipoDocConverter.TipoDocIO.GetWebfeel(pacienteSGH.doc_tipo), Value = pacienteSGH.nro_doc.ToString() });

            paciente.TelefonoParticular = pacienteSGH.tel_part;
            paciente.TelefonoCelular = pacienteSGH.telefono2;
            paciente.Email = pacienteSGH.email;
            paciente.FechaActoDatos = pacienteSGH.fecha_movimiento;
            // string.Join treats null parts as empty but still writes their separators, and Trim
            // only strips the ends. For example, street "Av Mayo", number "123", floor null and
            // apartment "B" give "Av Mayo 123  B" with a double space, which the other overload
            // splits back with an empty floor.
            paciente.DomicilioParticular = new Domicilio
            {
                Direccion = string.Join(" ", pacienteSGH.doc_part, pacienteSGH.nro_part, pacienteSGH.pis_part, pacienteSGH.dto_part).Trim(),
                CodPos = pacienteSGH.pos_part,
                Localidad = pacienteSGH.loc_part
            };

            // Coverage is attempted only when all three hold: a connection exists, cobertura_id is
            // positive and planes is not blank.
            if (webfeelConnection != null && pacienteSGH.cobertura_id > 0 && !string.IsNullOrWhiteSpace(pacienteSGH.planes))
            {
                var coberturaIO = new CoberturaIO(webfeelConnection, transaction);
                // The insurer is searched by its SGH id within EmpresaID, and only the first match
                // is used.
                var cobertura = coberturaIO.SearchByExternalID(pacienteSGH.cobertura_id.ToString(), pacienteSGH.EmpresaID).FirstOrDefault();
                if (cobertura != null)
                {
                    var planIO = new PlanIO(webfeelConnection, transaction);
                    // The plan search is narrowed to the insurer just found, so the same plan code
                    // under another insurer does not match.
                    var plan = planIO.SearchByExternalID(pacienteSGH.planes, cobertura.EntRoleID, pacienteSGH.EmpresaID, null, (int)Roles.Empresa, "/SGH/ExternalID").FirstOrDefault();
                    if (plan != null)
                    {
                        paciente.Coberturas.Add(new CoberturaPaciente
                        {
                            FinanciadorID = cobertura?.EntRoleID,
                            Financiador = cobertura,
                            PlanID = plan?.EntRoleID,
                            Plan = plan,
                            NroAfiliado = pacienteSGH.nro_afiliado
                        });
                    }
                }
            }


            return paciente;
        }

        /// <summary>
        /// Builds an SGH record from a Webfeel patient for the given empresa. SurNames must not be
        /// null, because it is trimmed; a null Names (a patient imported from SGH) is kept null.
        /// </summary>
        public static PacienteSGH Convertir(Paciente paciente, string empresa, IDbConnection webfeelConnection, IDbTransaction transaction = null)
        {
            var pacienteSGH = new PacienteSGH();

            pacienteSGH.Names = paciente.Names?.Trim();
            pacienteSGH.SurNames = paciente.SurNames.Trim();
            pacienteSGH.DOB = paciente.DOB;
            pacienteSGH.Sexo = paciente.Sexo;
            pacienteSGH.EmpresaID = empresa;
            // When there is no "HC" external ID, or it is not numeric, TryParse leaves
            // historiaClinica at 0.
            int.TryParse(paciente.ExternalIDs.FirstOrDefault(eid => eid.ExternalIdType == "HC")?.ExternalID, out int historiaClinica);
            pacienteSGH.historia_clinica = historiaClinica;

            // Only the first document is used. GetSGH throws for an unknown type, and int.Parse
            // throws when Value is not an integer, such as a passport number containing letters.
            var gi = paciente.Documentos.FirstOrDefault();
            if (gi != null)
            {
                pacienteSGH.doc_tipo = TipoDocConverter.TipoDocIO.GetSGH(gi.Type);
                pacienteSGH.nro_doc = int.Parse(gi.Value);
            }
            pacienteSGH.tel_part = paciente.TelefonoParticular;
            pacienteSGH.telefono2 = paciente.TelefonoCelular;
            pacienteSGH.email = paciente.Email;
            // A patient without FechaActoDatos is stamped with the current local time.
            pacienteSGH.fecha_movimiento = paciente.FechaActoDatos ?? DateTime.Now;

            if (paciente.DomicilioParticular != null)
            {
                // Splitting on single spaces follows the layout built by the other overload. The
                // street runs up to the first empty or all-digit word after the first, which is the
                // number; the next word is the floor and the rest is the apartment. Direccion must
                // not be null.
                var address = paciente.DomicilioParticular.Direccion.Split(' ');
                // FindIndex starts at word 1, so the first word is always part of the street. For
                // example, "Av de Mayo 123 4 B" splits into six words; "123" is found at index 3,
                // giving street "Av de Mayo", number "123", floor "4" and apartment "B".
                var numIdx = Array.FindIndex(address, 1, a => a.Length == 0 || a.All(char.IsDigit));
                // FindIndex starting at 1 returns either −1 or at least 1. The fallback covers the
                // no-number case: for "Corrientes S/N" the street is "Corrientes" and "S/N"
                // becomes the number.
                var streetEnd = numIdx > 0 ? numIdx : 1;
                pacienteSGH.doc_part = string.Join(" ", address, 0, streetEnd);
                pacienteSGH.nro_part = address.Length > streetEnd ? address[streetEnd] : "";
                pacienteSGH.pis_part = address.Length > streetEnd + 1 ? address[streetEnd + 1] : "";
                // All words after the floor are rejoined, so a multi-word apartment such as "Of 2"
                // is kept whole.
                pacienteSGH.dto_part = address.Length > streetEnd + 2 ? string.Join(" ", address, streetEnd + 2, address.Length - streetEnd - 2) : "";
                pacienteSGH.pos_part = paciente.DomicilioParticular.CodPos;
                pacienteSGH.loc_part = paciente.DomicilioParticular.Localidad;
            }

            // Only the patient's first coverage is converted.
            var cobertura = paciente.Coberturas.FirstOrDefault();
            if (webfeelConnection != null && cobertura != null)
            {
                // The insurer, plan, IVA and CUIT fields are filled only when FinanciadorID is set
                // and empresa is given. Otherwise they keep their defaults.
                if (cobertura.FinanciadorID.HasValue && !string.IsNullOrEmpty(empresa))
                {
                    var coberturaEnt = new CoberturaIO(webfeelConnection, transaction).Get(cobertura.FinanciadorID.GetValueOrDefault(), "DENOMINACION");
                    var entityRelationIO = new EntityRelationIO(webfeelConnection, transaction);
                    // The external IDs looked up are those of the insurer's entity in its relation
                    // to the empresa. The first one found becomes the SGH cobertura_id.
                    var coberturaExternalID = entityRelationIO.GetExternalIDs(
                        empresa, new List<int> { (int)Roles.Empresa },
                        coberturaEnt.EntityID, new List<int> { (int)Roles.Cobertura }, Zenmevo.Webfeel.Models.Enums.RoleValuesRelationTypes[(Roles.Empresa, Roles.Cobertura)]);

                    // A missing or non-numeric external ID leaves cobertura_id unchanged, without
                    // raising an error.
                    if (int.TryParse(coberturaExternalID.FirstOrDefault()?.ExternalID, out int coberturaID))
                    {
                        pacienteSGH.cobertura_id = coberturaID;
                    }

                    // A null PlanID is passed as 0.
                    var planEnt = new PlanIO(webfeelConnection, transaction).Get(cobertura.PlanID.GetValueOrDefault());
                    var planExternalID = entityRelationIO.GetExternalIDs(
                        empresa, new List<int> { (int)Roles.Empresa },
                        planEnt.EntityID, new List<int> { (int)Roles.Plan }, Zenmevo.Webfeel.Models.Enums.RoleValuesRelationTypes[(Roles.Empresa, Roles.Plan)]);
                    // planes stays null when the plan has no external ID under this empresa.
                    pacienteSGH.planes = planExternalID.FirstOrDefault()?.ExternalID;
                    pacienteSGH.nro_afiliado = cobertura.NroAfiliado;
                    // When unset, condicion_iva defaults to 1 and tipo_factura defaults to "4".
                    pacienteSGH.condicion_iva = cobertura.EsGravado.HasValue ? (int)cobertura.EsGravado.Value : 1;
                    pacienteSGH.tipo_factura = (paciente.CondicionIVA.HasValue ? (int)paciente.CondicionIVA.Value : 4).ToString();
                    pacienteSGH.CUIT_CUIL = paciente.CUIT;
                }
            }

            return pacienteSGH;
        }
    }

    class TipoDocConverter
    {
        public class TipoDocIO
        {
            /// <summary>
            /// Accepts alternate spellings that GetWebfeel never produces. "LE" maps to 3, which
            /// GetWebfeel turns back into "L.E.", so a round trip normalises the spelling. Code 4
            /// has no mapping in either direction.
            /// </summary>
            public static int GetSGH(string webfeelID)
            {
                switch (webfeelID)
                {
                    case "DNI": return 0;
                    case "CI": return 1;
                    case "LC": return 2;
                    case "LE": case "L.E.": return 3;
                    case "Pasaporte": case "PASAPORTE": return 5;
                    case "CUIL": return 6;
                    case "CUIT": return 7;
                    default: throw new BusinessException("Tipo de documento incorrecto");
                }
            }


            /// <summary>
            /// Inverse of GetSGH for codes 0–3 and 5–7. Any other code, including 4, throws
            /// BusinessException.
            /// </summary>
            public static string GetWebfeel(int sghID)
            {
                switch (sghID)
                {
                    case 0: return "DNI";
                    case 1: return "CI";
                    case 2: return "LC";
                    case 3: return "L.E.";
                    case 5: return "Pasaporte";
                    case 6: return "CUIL";
                    case 7: return "CUIT";
                    default: throw new BusinessException("Tipo de documento incorrecto");
                }
            }
        }
    }
}
