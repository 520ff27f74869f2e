/*
 * Creates, closes and queries cases in an external case system over HTTP, and recomputes patient
 * data for retried actions. Each public method opens its own DB context, reads the JSON settings
 * stored under the "CID" key, gets a fresh admin bearer token from the Token endpoint, sends one
 * request and deserializes the reply. InsertCase merges the slot's patient data with the stored
 * patient record and returns the case's consent URL. CloseCase pulls a case token out of the
 * slot's observation text and exchanges it for a JWT whose payload names the case to close. No
 * fields are kept, so nothing is shared between calls, and every HTTP call blocks on its async
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models.CID;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services
{
    public class CIDService
    {
        /// <summary>
        /// Holds the settings read from stored configuration. AdminAPIURL is the base for the
        /// token, case and action-execution endpoints. PatientAPIURL is used only by CloseCase to
        /// exchange the case token.
        /// </summary>
        private class CIDConfig
        {
            public string AdminAPIURL { get; set; }
            public string PatientAPIURL { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
            public string EntityID { get; set; }
        }

        /// <summary>
        /// The stored JSON uses the keys CIDAdminAPIURL and CIDPatientAPIURL, which differ from the
        /// property names they fill. It is read again on every public call, so configuration
        /// changes apply without a restart.
        /// </summary>
        private CIDConfig LoadConfig(WebfeelRepository wfRepo)
        {
            dynamic jConfig = JsonConvert.DeserializeObject(wfRepo.ExternalConfigRepository.Get("CID"));

            return new CIDConfig
            {
                AdminAPIURL = jConfig.CIDAdminAPIURL,
                PatientAPIURL = jConfig.CIDPatientAPIURL,
                User = jConfig.User,
                Password = jConfig.Password,
                EntityID = jConfig.EntityID
            };
        }

        /// <summary>
        /// Posts the configured user and password as JSON and returns the Token of the reply. A
        /// non-success status throws HttpRequestException. No token is cached, so every public
        /// method pays for one login round trip.
        /// </summary>
        private string GetAdminToken(HttpClient client, CIDConfig config)
        {
            var postRequest = new HttpRequestMessage(HttpMethod.Post, $"{config.AdminAPIURL}/Token");
            postRequest.Headers.Add("Accept", "text/plain");
            postRequest.Content = new StringContent(JsonConvert.SerializeObject(new { Username = config.User, Password = config.Password }), null, "application/json");
            var response = client.SendAsync(postRequest).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            CIDLoggedUserDTO user = JsonConvert.DeserializeObject<CIDLoggedUserDTO>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return user.Token;
        }

        /// <summary>
        /// Returns String.Empty when observacion maps to no procedure of the external system.
        /// Otherwise it returns the ConsentUrl of the first element of the reply, or null when the
        /// reply is empty. SingleOrDefault throws if the observation maps to more than one
        /// procedure id.
        /// </summary>
        public string InsertCase(CIDSlot slot, string observacion, int sedeEntRoleId)
        {
            using (var context = new DBContext())
            {
                var wfRepo = new WebfeelRepository(context);
                var config = LoadConfig(wfRepo);

                // Si no es un procedimiento tomado de la tabla de códigos tiene que tener cargado el código de procedimiento por agenda.
                var cidProcData = wfRepo.EntityRelations.GetExternalIDs(config.EntityID, new List<int> { (int)Enums.Roles.SistemaExterno }, observacion, null, "External_Prestacion").SingleOrDefault();
                // Only a mapped procedure leads to a case. Without it no HTTP call is made at all.
                if (cidProcData != null)
                {
                    var httpClient = new HttpClient();
                    var token = GetAdminToken(httpClient, config);
                    var pacienteSlot = slot.PacienteData;
                    var pacienteData = wfRepo.Patients.GetConDatosPers(slot.Paciente);
                    var profesional = wfRepo.Agendables.Get(slot.Agendable);
                    var sedeExternalId = wfRepo.Sedes.GetExternalID(sedeEntRoleId, config.EntityID) ?? null;
                    // A location without an external id aborts here, after the admin token has
                    // already been fetched but before any case is sent.
                    if (String.IsNullOrWhiteSpace(sedeExternalId))
                        throw new Exception ("La sede no tiene configurado el ExternalID para el sistema externo CID");

                    var prestacionData = slot.PrestacionData;
                    var coberturaData = pacienteData.Coberturas?.FirstOrDefault();

                    var caseRequest = new CIDNewCaseRequestDTO
                    {
                        Patients = new List<CIDPatientDTO> 
                        {
                            new CIDPatientDTO
                            {
                                // Each patient field takes the slot's patient data first and falls
                                // back to the stored record, so a slot with Names "Ana" sends
                                // "Ana" whatever the record holds. Cuit falls back further, to a
                                // value computed from the first document and the sex. Coverage and
                                // plan come from the slot's prestación before the patient's first
                                // coverage.
                                Names = pacienteSlot?.Names ?? pacienteData.Names,
                                Surnames = pacienteSlot?.SurNames ?? pacienteData.SurNames,
                                DOB = pacienteSlot?.DOB ?? pacienteData.DOB,
                                Sex = pacienteSlot?.Sexo ?? pacienteData.Sexo,
                                DocumentType = pacienteSlot?.Documentos?.FirstOrDefault()?.Type ?? pacienteData.Documentos?.FirstOrDefault()?.Type,
                                DocumentNumber = pacienteSlot?.Documentos?.FirstOrDefault()?.Value ?? pacienteData.Documentos?.FirstOrDefault()?.Value,
                                Email = pacienteSlot?.Email ?? pacienteData.Email,
                                isResponsible = true,
                                PreexistingConditions = pacienteSlot?.PreexistingConditions ?? pacienteData.PreexistingConditions,
                                Cuit = pacienteSlot?.CUIT ?? pacienteData.CUIT ?? CalculateCuit(pacienteSlot?.Documentos?.FirstOrDefault()?.Value ?? pacienteData.Documentos?.FirstOrDefault()?.Value, pacienteSlot?.Sexo ?? pacienteData.Sexo),
                                CoverageID = (prestacionData?.Cobertura?.EntRoleID ?? coberturaData?.FinanciadorID)?.ToString(),
                                CoverageDescription = prestacionData?.Cobertura?.Description ?? coberturaData?.Financiador?.Description,
                                PlanID = (prestacionData?.Plan?.EntRoleID ?? coberturaData?.PlanID)?.ToString(),
                                PlanDescription = prestacionData?.Plan?.Description ?? coberturaData?.Plan?.Description,
                                AffiliateNumber = prestacionData?.NroAfiliado ?? coberturaData?.NroAfiliado,
                                ExternalReferences = new CIDExternalReferencesDTO
                                {
                                    WebfeelEntRoleId = slot.Paciente.ToString()
                                }
                            }
                        },
                        LocationId = sedeExternalId,
                        ScheduledDate = slot.FechaHora,
                        ProcedureId = cidProcData.ExternalID,
                        Participations = new List<CIDParticipationDTO>
                        {
                            new CIDParticipationDTO
                            {
                                // Exactly one participation is sent, with the fixed role 3. IdType
                                // is "MN" only when the Tipo_Matricula element equals "1". Any
                                // other value, or a missing element, yields "MP".
                                ParticipationType = new CIDParticipationTypeDTO
                                {
                                    Description = "Cirujano",
                                    Role = 3
                                },
                                Professional = new CIDProfessionalDTO
                                {
                                    Surnames = profesional.SurNames,
                                    Names = profesional.Names,
                                    IdType = profesional.ParseConsolidatedXml.Root.Element("Tipo_Matricula")?.Value == "1" ? "MN" : "MP",
                                    IdValue = profesional.ParseConsolidatedXml.Root.Element("Nro_Matricula")?.Value
                                }
                            }
                        },
                        PrescribingProfessional = new CIDPrescribingProfessionalDTO
                        {
                            Cuit = profesional.CUIT,
                            ExternalReferences = new CIDExternalReferencesDTO
                            {
                                WebfeelEntRoleId = slot.Agendable.ToString()
                            }
                        }
                    };

                    // The case is sent with the admin bearer token obtained above. The body is the
                    // serialized request built from the slot.
                    var postRequest = new HttpRequestMessage(HttpMethod.Post, $"{config.AdminAPIURL}/Case/InsertNew");
                    postRequest.Headers.Add("Accept", "text/plain");
                    postRequest.Headers.Add("Authorization", $"Bearer {token}");
                    postRequest.Content = new StringContent(JsonConvert.SerializeObject(caseRequest), null, "application/json");

                    var response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();

                    // The reply is a JSON array. Only the first case's ConsentUrl is returned to
                    // the caller.
                    return JsonConvert.DeserializeObject<IEnumerable<CIDNewCaseResponseDTO>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())?.FirstOrDefault()?.ConsentUrl;
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Does nothing unless the observation holds a "/?c=" link. It needs two tokens: one from
        /// the patient API to learn the case id, and an admin token to close the case.
        /// </summary>
        public void CloseCase(CIDSlot slot)
        {
            using (var context = new DBContext())
            {
                var wfRepo = new WebfeelRepository(context);

                // Si la observación no tiene una url a CID no tengo que hacer nada.
                if (!slot.Observacion.Contains($"/?c="))
                    return;

                var config = LoadConfig(wfRepo);

                var closeUrlIdx = slot.Observacion.IndexOf($"/?c=");
                var urlEndIdx = slot.Observacion.IndexOf(@"]", closeUrlIdx);
                var caseToken = slot.Observacion.Substring(closeUrlIdx + 4, urlEndIdx - closeUrlIdx - 4);

                var httpClient = new HttpClient();

                var postRequest = new HttpRequestMessage(HttpMethod.Post, $"{config.PatientAPIURL}/Token");
                postRequest.Headers.Add("Accept", "text/plain");
                // The token is wrapped in quotes so that the body is a JSON string literal and not
                // a bare value.
                postRequest.Content = new StringContent("\"" + caseToken + "\"", null, "application/json");

                var response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();

                // The reply's Token is a JWT. Decode returns its payload JSON, and CaseId is read
                // from that payload.
                var tokenResp = (JObject)JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                JObject jObject = JObject.Parse(Decode(tokenResp["Token"]?.ToString()));
                var caseID = (string)jObject["CaseId"];

                var adminToken = GetAdminToken(httpClient, config);

                // The case id travels only in the query string, so the close request has no body.
                postRequest = new HttpRequestMessage(HttpMethod.Post, $"{config.AdminAPIURL}/Case/CloseCase?caseId={caseID}");
                postRequest.Headers.Add("Accept", "text/plain");
                postRequest.Headers.Add("Authorization", "Bearer " + adminToken);

                response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Returns the action executions of one case as deserialized from the GET reply. A
        /// non-success status throws HttpRequestException.
        /// </summary>
        public IEnumerable<CIDActionExecution> GetActionExecutionByCaseId(string caseId)
        {
            using (var context = new DBContext())
            {
                var wfRepo = new WebfeelRepository(context);
                var config = LoadConfig(wfRepo);

                var httpClient = new HttpClient();
                var adminToken = GetAdminToken(httpClient, config);

                var postRequest = new HttpRequestMessage(HttpMethod.Get, $"{config.AdminAPIURL}/ActionExecution/GetByCaseId?caseId={caseId}");
                postRequest.Headers.Add("Accept", "text/plain");
                postRequest.Headers.Add("Authorization", "Bearer " + adminToken);

                var response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<IEnumerable<CIDActionExecution>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Same lookup keyed by access code, except for how a missing result is reported.
        /// </summary>
        public IEnumerable<CIDActionExecution> GetActionExecutionByAccessCode(string accessCode)
        {
            using (var context = new DBContext())
            {
                var wfRepo = new WebfeelRepository(context);
                var config = LoadConfig(wfRepo);

                var httpClient = new HttpClient();
                var adminToken = GetAdminToken(httpClient, config);

                var postRequest = new HttpRequestMessage(HttpMethod.Get, $"{config.AdminAPIURL}/ActionExecution/GetByAccessCode?accessCode={accessCode}");
                postRequest.Headers.Add("Accept", "text/plain");
                postRequest.Headers.Add("Authorization", "Bearer " + adminToken);

                var response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();

                // A 404 becomes a BusinessException with a user-facing message. Any other failure
                // status still throws HttpRequestException from EnsureSuccessStatusCode.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new BusinessException("No fue posible obtener detalles de envío");
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<IEnumerable<CIDActionExecution>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Resends a stored action execution and returns the execution the API reports back.
        /// </summary>
        public CIDActionExecution RetryActionExecution(CIDRetryActionExecutionDTO actionRequest)
        {
            using (var context = new DBContext())
            {
                var wfRepo = new WebfeelRepository(context);
                var config = LoadConfig(wfRepo);

                // Only "GeneratePrescription" payloads are refreshed from the current patient
                // record. Every other action type is resent exactly as received.
                if (actionRequest.ActionType == "GeneratePrescription")
                    actionRequest.RequestPayload = UpdatePatientDataInPayload(actionRequest.RequestPayload, wfRepo);

                var httpClient = new HttpClient();
                var adminToken = GetAdminToken(httpClient, config);

                var postRequest = new HttpRequestMessage(HttpMethod.Post, $"{config.AdminAPIURL}/ActionExecution/Retry");
                postRequest.Headers.Add("Accept", "text/plain");
                postRequest.Headers.Add("Authorization", "Bearer " + adminToken);
                postRequest.Content = new StringContent(JsonConvert.SerializeObject(actionRequest), null, "application/json");

                var response = httpClient.SendAsync(postRequest).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<CIDActionExecution>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Always returns a JObject built from the request, even when nothing changes. It returns
        /// the payload untouched when no participation has ParticipationType 10, when that
        /// participation lacks EntRoleID, or when the patient is not found.
        /// </summary>
        private object UpdatePatientDataInPayload(object request, WebfeelRepository wfRepo)
        {
            var requestObj = JObject.FromObject(request);
            var participaciones = requestObj["Participaciones"] as JArray;
            var patientParticipation = participaciones?.FirstOrDefault(p => p["ParticipationType"]?.Value<int>() == 10) as JObject;
            if (patientParticipation == null || patientParticipation["EntRoleID"] == null) return requestObj;

            var entRoleID = patientParticipation["EntRoleID"].Value<int>();
            var paciente = wfRepo.Patients.GetConDatosPers(entRoleID);
            if (paciente == null) return requestObj;

            string cuit = paciente.CUIT;
            // A stored CUIT wins; otherwise one is computed from the first document and the sex,
            // and this can still be null.
            if (string.IsNullOrEmpty(cuit))
            {
                var doc = paciente.Documentos?.FirstOrDefault()?.Value;
                cuit = CalculateCuit(doc, paciente.Sexo);
            }

            var cobertura = paciente.Coberturas?.FirstOrDefault();

            var pacienteExterno = requestObj["PacienteExterno"] as JObject;
            if (pacienteExterno != null)
            {
                // Email and Cuit are only overwritten with non-empty values, while FechaNac is
                // always written from DOB as yyyy-MM-dd.
                if (!string.IsNullOrEmpty(paciente.Email))
                    pacienteExterno["Email"] = paciente.Email;
                if (!string.IsNullOrEmpty(cuit))
                    pacienteExterno["Cuit"] = cuit;
                pacienteExterno["FechaNac"] = paciente.DOB.ToString("yyyy-MM-dd");

                // When the patient has a first coverage, every coverage field is overwritten, even
                // with null. Without a coverage the payload's coverage fields stay as they were.
                if (cobertura != null)
                {
                    pacienteExterno["ObraSocialID"] = cobertura.FinanciadorID?.ToString();
                    pacienteExterno["ObraSocial"] = cobertura.Financiador?.Description;
                    pacienteExterno["PlanID"] = cobertura.PlanID?.ToString();
                    pacienteExterno["Plan"] = cobertura.Plan?.Description;
                    pacienteExterno["NroAfiliado"] = cobertura.NroAfiliado;
                }
            }

            // The Cuit is also copied onto the patient participation itself, and this does not
            // depend on PacienteExterno being present.
            if (!string.IsNullOrEmpty(cuit))
                patientParticipation["Cuit"] = cuit;

            return requestObj;
        }
        /// <summary>
        /// Builds an 11-digit CUIT from prefix, DNI and check digit. It returns null for a blank
        /// document, for a document with no digits, or for one with more than 8 digits. Non-digit
        /// characters are dropped first, so "12.345.678" becomes "12345678".
        /// </summary>
        private static string CalculateCuit(string documentNumber, string sex)
        {
            if (String.IsNullOrWhiteSpace(documentNumber)) return null;
            // Check only numbers
            var soloNroDoc = new string(documentNumber.Where(char.IsDigit).ToArray());
            if (String.IsNullOrEmpty(soloNroDoc) || soloNroDoc.Length > 8) return null;
            // Complete with leading zeros
            var dni = soloNroDoc.Length >= 8 ? soloNroDoc.Substring(soloNroDoc.Length - 8, 8) : soloNroDoc.PadLeft(8, '0');
            var multipliers = new[] { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            // Multiplies the ten digits of prefix plus DNI by the weights and takes the sum modulo
            // 11. For "20"+"12345678" the sum is 148 and the remainder 5, so the check digit is 6,
            // giving "20123456786".
            string TryWithPrefix(string prefix)
            {
                var baseStr = prefix + dni;
                var sum = 0;
                for (var i = 0; i < multipliers.Length; i++) sum += (baseStr[i] - '0') * multipliers[i];
                var resto = sum % 11;
                // A remainder of 1 has no valid check digit, so null tells the caller to try
                // another prefix.
                if (resto == 1) return null; // Invalid, swap prefix
                var digito = resto == 0 ? 0 : 11 - resto;
                return prefix + dni + digito;
            }
            // F = 27, M/X = 20
            var sexPrefix = sex != null && sex.Trim().ToUpper() == "F" ? "27" : "20";
            var cuit = TryWithPrefix(sexPrefix);
            // Switching to "23" changes the sum by +12 from prefix 20 or by -16 from prefix 27. A
            // remainder of 1 then becomes 2 or 7, so the fallback never returns null.
            return cuit ?? TryWithPrefix("23");
        }

        /// <summary>
        /// Returns the payload of a JWT as a UTF-8 string. It takes the second dot-separated
        /// segment and turns base64url into standard base64. Input without a dot throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string Decode(string input)
        {
            var base64Url = input.Split('.')[1];
            base64Url = base64Url.Replace('-', '+'); // 62nd char of encoding   
            base64Url = base64Url.Replace('_', '/'); // 63rd char of encoding  

            // Restores the padding that base64url omits. A length of 10 has remainder 2 and gets
            // "==". A remainder of 1 cannot come from valid base64, so it throws.
            switch (base64Url.Length % 4) // Pad with trailing '='s    
            {
                case 0: break; // No pad chars in this case    
                case 2: base64Url += "=="; break; // Two pad chars    
                case 3: base64Url += "="; break; // One pad char    
                default: throw new System.ArgumentOutOfRangeException("input", "Illegal base64url string!");
            }

            var convertedFromBase64 = Convert.FromBase64String(base64Url); // Standard base64 decoder   
            return System.Text.Encoding.UTF8.GetString(convertedFromBase64);
        }
    }
}
