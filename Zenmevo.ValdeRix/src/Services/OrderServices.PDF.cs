/*
 * Builds HTML bodies for printable order documents of the types OrderLaboratorio, GenericOrder,
 * Receta, Indicacion and Derivacion, and emails a generated file with an HTML message.
 * GenerateBodyPDF loads the patient and professional if they are missing, works out the coverage
 * text and registration type once, then branches on the order's runtime type. The laboratory and
 * generic branches can fill a template file: they replace placeholders and expand blocks enclosed
 * by a pair of markers. The other branches build fixed markup by concatenation. SendOrderByMail
 * gets its data from GetOrderData, can fill a template with the same marker scheme, and sends the
 * HTML with the file attached.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Zenmevo.ValdeRix.Messaging;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Messaging;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.Orders;
using Zenmevo.Webfeel;
using Zenmevo.ValdeRix.Resources;
using Zenmevo.Webfeel.Models.Models;
using Indicacion = Zenmevo.Webfeel.Models.Models.Indicacion;

#endregion

namespace Zenmevo.ValdeRix.Services
{
	public partial class OrderServices : ServiceWithDbContext
	{
		/// <summary>
		/// Returns an empty string when the order is none of the five handled types. The passed
		/// order is changed in place: a missing Paciente or Agendable is loaded onto it and stays
		/// there after the call.
		/// </summary>
		public string GenerateBodyPDF(Order order, string bodyTextFile = null, string sedeId = null)
		{
			// All output is HTML, and user-supplied values go through HtmlText before they are
			// inserted; the date and the numeric fields are written as they are.
			// The printed date is the moment of generation, not the order's own date.
			string fecha = DateTime.Now.ToString("dd/MM/yyyy");
			// Paciente and Agendable must be loaded before the coverage and registration values
			// below are computed, because every branch reads them.
			if (order.Paciente == null)
			{
				order.Paciente = webfeelRepository.Patients.GetConDatosPers(order.PacienteID);
			}

			if (order.Agendable == null)
			{
				order.Agendable = webfeelRepository.Agendables.Get(order.AgendableID, true);
			}

			// The first coverage of the patient supplies the default insurer, plan and member
			// number; a patient with no coverage prints them empty.
			CoberturaPaciente coberturaPaciente = order.Paciente.Coberturas.FirstOrDefault();
			Cobertura financiador = coberturaPaciente?.Financiador;
			// Without a coverage, financiador and plan are null. When the order has no external
			// patient data, the obra social text then becomes " - ", because concatenating a null
			// string adds nothing.
			Plan plan = coberturaPaciente?.Plan;
			// Every built-in layout uses this default banner image. Template files supply their
			// own header.
			string bannerUrl = Banners.bannerDefault;
			string body = string.Empty;
			string tipoMatricula;
			string tipoMatriculaDisplay;

			// Get NroAfiliado from OrderPaciente first, then from CoberturaPaciente
			string nroAfiliado = string.IsNullOrWhiteSpace(order.PacienteExterno?.NroAfiliado) 
				? coberturaPaciente?.NroAfiliado 
				: order.PacienteExterno.NroAfiliado;

			// Get obra social name from OrderPaciente first, then from CoberturaPaciente
			string obraSocialName = string.IsNullOrWhiteSpace(order.PacienteExterno?.ObraSocial)
				? financiador?.Description + " - " + plan?.Description
				: order.PacienteExterno.ObraSocial + " - " + order.PacienteExterno.Plan;

			// A sede overrides the professional's own registration type. The sede id must parse as
			// an int, or int.Parse throws.
			if (!string.IsNullOrEmpty(sedeId))
			{
				// The type depends only on whether the sede's locality contains "CABA". For
				// example, a locality of "CABA - Palermo" gives "MN" and "La Plata" gives "MP".
				tipoMatricula = ((webfeelRepository.Sedes.Get(int.Parse(sedeId)).Domicilio.Localidad.Contains("CABA")) ? "MN" : "MP");
			}
			else
			{
				tipoMatricula = order.Agendable.MatriculaTipo;
			}

			// The display text is taken from the raw type, before NormalizeMatriculaTipo rewrites
			// it. Swapping these two lines would feed the display helper the normalized value
			// instead.
			tipoMatriculaDisplay = GetTipoMatriculaDisplayForPdf(tipoMatricula);

			tipoMatricula = NormalizeMatriculaTipo(tipoMatricula);

			if (order is OrderLaboratorio orderLaboratorio)
			{
				// A template path makes the file the layout. StreamReader throws if the path does
				// not exist.
				if (!String.IsNullOrEmpty(bodyTextFile))
				{
					using (StreamReader streamReader = new StreamReader(bodyTextFile))
					{
						body = streamReader.ReadToEnd();
					}

					Paciente paciente = orderLaboratorio.Paciente;
					Agendable agendable = orderLaboratorio.Agendable;

					// Get nroAfiliado - OrderPaciente first, then CoberturaPaciente
					string nroAfiliado2 = nroAfiliado;

					// Get obraSocialName - OrderPaciente first, then CoberturaPaciente
					string obraSocialName2 = obraSocialName;

					// [DOB] and [Fecha] are dates the code formats itself, so they are not
					// encoded. Sexo is compared without regard to case: "f" prints "Genero: F",
					// "M" prints "Genero: M", and null or any other value prints "Genero: O".
					body = body.Replace("[DOB]", "Nacimiento: " + order.Paciente.DOB.ToString("dd/MM/yyyy"))
						.Replace("[Genero]", String.Equals(order.Paciente.Sexo, "F", StringComparison.OrdinalIgnoreCase) ? "Genero: F" : (String.Equals(order.Paciente.Sexo, "M", StringComparison.OrdinalIgnoreCase) ? "Genero: M" : "Genero: O"))
						.Replace("[NroOrden]", HtmlText(orderLaboratorio.NroOrden ?? ""))
						.Replace("[FullName]", HtmlText(paciente.FullName ?? ""))
						.Replace("[Documento]", HtmlText(paciente.Documentos.Any() ? $"{paciente.Documentos.First().Type} {paciente.Documentos.First().Value}" : ""))
						.Replace("[ObraSocial]", HtmlText(obraSocialName2))
						.Replace("[NroObraSocial]", HtmlText(nroAfiliado2 ?? ""))
						.Replace("[Fecha]", fecha)
						.Replace("[Observacion]", HtmlText(orderLaboratorio.Observacion ?? ""))
						.Replace("[MedicoNombre]", HtmlText(agendable.FullName ?? ""))
						.Replace("[TipoMatricula]", tipoMatriculaDisplay ?? "")
						.Replace("[MedicoMatricula]", GetMedicoMatricula(agendable, tipoMatricula))
						.Replace("[StampName]", HtmlText(agendable.StampName))
						.Replace("[StampTitle]", HtmlText(agendable.StampTitle));

					// A block is expanded only when the template has exactly two [SiPracticas]
					// markers, which gives three pieces. For
					// "A[SiPracticas]<li>[Practica]</li>[SiPracticas]B" with practices x and y,
					// the result is "A<li>x</li><li>y</li>B". Any other marker count leaves the
					// text and its markers unchanged.
					var result = body.Split(new string[] { "[SiPracticas]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						// With no practices, the middle piece is dropped and only the text around
						// the markers is kept.
						if (orderLaboratorio.Practicas != null && orderLaboratorio.Practicas.Count > 0)
						{
							foreach (Analisis p in orderLaboratorio.Practicas)
							{
								body += result[1].Replace("[Practica]", HtmlText(p.Description));
							}
						}

						body += result[2];
					}

					// This runs on the already expanded body. The diagnosis block appears once if
					// Diagnostico is non-empty, and is dropped otherwise.
					result = body.Split(new string[] { "[SiDiagnostico]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						if (!string.IsNullOrEmpty(orderLaboratorio.Diagnostico))
						{
							body += result[1].Replace("[Diagnostico]", HtmlText(orderLaboratorio.Diagnostico));
						}

						body += result[2];
					}

					// The signature block is kept only when the professional has a StampSignature
					// value.
					result = body.Split(new string[] { "[SiStampSignature]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						if (!string.IsNullOrEmpty(agendable.StampSignature))
						{
							body += result[1].Replace("[StampSignature]", HtmlText(agendable.StampSignature));
						}

						body += result[2];
					}

					// For [SiStampTitle], the text between the two markers is always dropped,
					// whatever the data.
					result = body.Split(new string[] { "[SiStampTitle]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];
						body += result[2];
					}
				}
				else
				{
					// Built-in layout used when no template file is given. The banner is a
					// fixed default image.
					body = "<div>" +
							"<div style='font-size:14px'>" +
							"<div style='margin-left:30px'>" +
							"<img width='500px' height='100px' src='" + bannerUrl + "' />" +
							"</div>" +
							"<div style='margin-left:350px'>" +
							"<strong>N° de Orden: </strong>" +
							"</div>" +
							"<div style='margin-left:350px'>" +
							"<strong>" + HtmlText(orderLaboratorio.NroOrden) + "</strong>" +
							"</div> " +
							"<br/>" +
							" <div style='margin-left:350px'>" +
							"<strong>Fecha: " + fecha + "</strong>" +
							"</div>" +
							"<div style='margin-left:30px;'>" +
							"<strong>" + HtmlText(orderLaboratorio.Paciente.FullName) + "</strong>"  +
							"<br/>" +
							"<strong>" + HtmlText(obraSocialName) + " -  " + HtmlText(nroAfiliado) + "</strong>" +
							"</div>" +
							"<div style='margin-left:30px;'>" +
							"<strong> DNI " + HtmlText(orderLaboratorio.Paciente.Documentos.FirstOrDefault().Value) + "</strong>" +
							"<br/>" +
							"<br/>" +
							"<div style='margin-left:30px;'>" +
							"<strong>Rp.</strong>" +
							"</div>" +
							"<br/>" +
							"<div style='margin-left:40px;height:300px;max-height:300px'>" +
							"<div v-for='item in medicamentList'>";

					// Each practice becomes its own dash-prefixed line inside the prescription
					// area.
					foreach (Analisis item in orderLaboratorio.Practicas)
					{
						body += $"<span>- {HtmlText(item.Description)}</span><br/>";
					}

					// The "Observacion " and "Diagnostico " labels are written only when their
					// values are non-empty. The encoded value follows either way.
					body += "</div>" +
					"<div v-if='observationFinale'>" +
					"<br/>" +
					(!string.IsNullOrEmpty(orderLaboratorio.Observacion) ? "Observacion " : "") + HtmlText(orderLaboratorio.Observacion) + "<br/>" +
					(!string.IsNullOrEmpty(orderLaboratorio.Diagnostico) ? "Diagnostico " : "") + HtmlText(orderLaboratorio.Diagnostico) +
					"</div>" +
					"</div>" +
							"<img width='160' height='80' src='" + HtmlText(orderLaboratorio.Agendable.StampSignature) + "' />" +
							"<div style='margin-left:30px;'>" +
							"" + HtmlText(orderLaboratorio.Agendable.StampName) + "<br/>" +
							"" + HtmlText(orderLaboratorio.Agendable.StampTitle) + "<br/>" +
							GetMedicoMatricula(orderLaboratorio.Agendable, tipoMatricula) +
							"</div>" +
							"</div>" +
							"</div>";
				}
			}
			else if (order is GenericOrder generic)
			{
				// Same template scheme as the laboratory branch, except that the practices here
				// are Service items.
				if (!String.IsNullOrEmpty(bodyTextFile))
				{
					using (StreamReader streamReader = new StreamReader(bodyTextFile))
					{
						body = streamReader.ReadToEnd();
					}

					Paciente paciente = generic.Paciente;
					Agendable agendable = generic.Agendable;

					// Get nroAfiliado - OrderPaciente first, then CoberturaPaciente
					string nroAfiliado2 = nroAfiliado;

					// Get obraSocialName - OrderPaciente first, then CoberturaPaciente
					string obraSocialName2 = obraSocialName;

					// Unlike the laboratory branch, the stamp values are null-coalesced and the
					// member number is not. HtmlText returns null for null input, and
					// string.Replace with a null replacement removes the placeholder.
					body = body.Replace("[DOB]", "Nacimiento: " + order.Paciente.DOB.ToString("dd/MM/yyyy"))
						.Replace("[Genero]", String.Equals(order.Paciente.Sexo, "F", StringComparison.OrdinalIgnoreCase) ? "Genero: F" : (String.Equals(order.Paciente.Sexo, "M", StringComparison.OrdinalIgnoreCase) ? "Genero: M" : "Genero: O"))
						.Replace("[NroOrden]", HtmlText(generic.NroOrden ?? ""))
						.Replace("[FullName]", HtmlText(paciente.FullName ?? ""))
						.Replace("[Documento]", HtmlText(paciente.Documentos.Any() ? $"{paciente.Documentos.First().Type} {paciente.Documentos.First().Value}" : ""))
						.Replace("[ObraSocial]", HtmlText(obraSocialName2))
						.Replace("[NroObraSocial]", HtmlText(nroAfiliado2))
						.Replace("[Observacion]", HtmlText(generic.Observacion ?? ""))
						.Replace("[MedicoNombre]", HtmlText(agendable.FullName ?? ""))
						.Replace("[TipoMatricula]", tipoMatriculaDisplay ?? "")
						.Replace("[MedicoMatricula]", GetMedicoMatricula(agendable, tipoMatricula))
						.Replace("[Fecha]", fecha)
						.Replace("[StampTitle]", HtmlText(agendable.StampTitle ?? ""))
						.Replace("[StampName]", HtmlText(agendable.StampName ?? ""));

					var result = body.Split(new string[] { "[SiPracticas]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						// The practice block collapses to nothing when Practicas is null or empty,
						// just as in the laboratory branch.
						if (generic.Practicas != null && generic.Practicas.Count > 0)
						{
							foreach (Service p in generic.Practicas)
							{
								body += result[1].Replace("[Practica]", HtmlText(p.Description));
							}
						}

						body += result[2];
					}

					result = body.Split(new[] { "[SiDiagnostico]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						if (!string.IsNullOrEmpty(generic.Diagnostico))
						{
							body += result[1].Replace("[Diagnostico]", HtmlText(generic.Diagnostico));
						}

						body += result[2];
					}

					result = body.Split(new string[] { "[SiStampSignature]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];

						if (!string.IsNullOrEmpty(agendable.StampSignature))
						{
							body += result[1].Replace("[StampSignature]", HtmlText(agendable.StampSignature));
						}

						body += result[2];
					}

					result = body.Split(new string[] { "[SiStampTitle]" }, StringSplitOptions.None);

					if (result.Length == 3)
					{
						body = result[0];
						body += result[2];
					}
				}
				else
				{
					// This built-in generic layout lists no practices. It prints the document type
					// and number, and puts the date at the bottom instead of near the top.
					body = "<div>" +
					"<div style='font-size:14px'>" +
					"<div style='margin-left:30px'>" +
					"<img width='500px' height='100px' src='" + bannerUrl + "' />" +
					"</div>" +
					"<div style='margin-left:372px'>" +
					"<strong>N° de Orden.</strong>" +
					"</div>" +
					"<div style='margin-left:350px'>" +
					"<strong>" + HtmlText(generic.NroOrden) + "</strong>" +
					"</div>" +
					"<div style='margin-left:30px;'>" +
					"<strong>" + HtmlText(generic.Paciente.FullName) + "</strong>" +
					"<br/>" +
					"<strong>" + HtmlText(generic.Paciente.Documentos.Any() ? generic.Paciente.Documentos.First().Type + " " + generic.Paciente.Documentos.First().Value : "") + "</strong>" +
					"<br/>" +
					"<strong>" + HtmlText(obraSocialName) + " - " + HtmlText(nroAfiliado) + "</strong>" +
					"</div>" +
					"<br/>" +
					"<div style='margin-left:30px;'>" +
					"<strong>Rp.</strong>" +
					"</div>" +
					"<br/>" +
					"<div style='margin-left:40px;height:460px'>" +
					"<br/>" +
					"<div v-if='observationFinale'>" +
					"<br/>" +
					HtmlText(generic.Observacion) +
					"</div>" +
					"<div v-if='observationFinale'>" +
					"<br/>" +
					((generic.Diagnostico != "" && generic.Diagnostico != null) ? "Diagnostico " : "") + HtmlText(generic.Diagnostico) +
					"</div>" +
					"</div>" +
					"</div>" +
					"<img width='160' height='80' src='" + HtmlText(generic.Agendable.StampSignature) + "' />" +
					"<div style='margin-left:30px;'>" +
					"" + HtmlText(generic.Agendable.StampName) + "<br/>" +
					"" + HtmlText(generic.Agendable.StampTitle) + "<br/>" +
					"" + GetMedicoMatricula(generic.Agendable, tipoMatricula) +
					"</div>" +
					"<div style='margin-left:430px'>" +
					"<strong>Fecha: " + fecha + "</strong>" +
					"</div>" +
					"</div>";
				}
			}
			else if (order is Receta receta)
			{
				// The coverage line here reads the patient's first coverage directly, so external
				// patient data never reaches a Receta. The barcode and banner are inserted as
				// image sources without encoding.
				body = "<div>" +
					"<div style='font-size:14px'>" +
					"<div style='margin-left:30px'>" +
					"<img width='500px' height='100px' src='" + bannerUrl + "' />" +
					"</div>" +
					"<div style='margin-left:350px'>" +
					"<strong>N° de Receta: </strong>" +
					"</div>" +
					"<div style='margin-left:300px'>" +
					"<img height='75px' src='" + receta.Barcode64 + "' />" +
					"</div>" +
					"<div style='margin-left:350px'>" +
					"<strong>" + HtmlText(receta.NroOrden) + "</strong>" +
					"</div> " +
					"<br/>" +
					" <div style='margin-left:350px'>" +
					"<strong>Fecha: " + fecha + "</strong>" +
					"</div>" +
					"<div style='margin-left:30px;'>" +
					"<strong>" + HtmlText(receta.Paciente.FullName) + "</strong>" +
					"<br/>" +
					"<strong>" + HtmlText(financiador?.Description) + " -  " + HtmlText(coberturaPaciente?.NroAfiliado) + "</strong>" +
					"</div>" +
					"<div style='margin-left:30px;'>" +
					"<strong> DNI " + HtmlText(receta.Paciente.Documentos.FirstOrDefault().Value) + "</strong>" +
					"<br/>" +
					"<br/>" +
					"<div style='margin-left:30px;'>" +
					"<strong>Rp.</strong>" +
					"</div>" +
					"<br/>" +
					"<div style='margin-left:40px;height:300px;max-height:300px'>" +
					"<div v-for='item in medicamentList'>";

				// Each medication prints its quantity and trade name, then its generic name on the
				// next line. Prolonged treatment adds a suffix before the line break.
				foreach (MedicationIndication item in receta.Medicamentos)
				{
					body = body + "<span>" + item.Quantity.ToString() + "</span> - <span>" + HtmlText(item.TradeName) + "</span><br/>" + "<span>" + HtmlText(item.GenericName) + "</span>";

					if (item.ProlongedTreatment)
					{
						body += "<span> - Tratamiento Prolongado</span>";
					}

					body += "<br/>";
				}

				// The registration line compares the normalized type with "MN". It uses the
				// national number on a match and the provincial number in every other case.
				body += "</div>" +
				"<div v-if='observationFinale'>" +
				"<br/>" +
				HtmlText(receta.Observacion) +
				"</div>" +
				"</div>" +
						"<img width='160' height='80' src='" + HtmlText(receta.Agendable.StampSignature) + "' />" +
						"<div style='margin-left:30px;'>" +
						"" + HtmlText(receta.Agendable.StampName) + "<br/>" +
						"" + HtmlText(receta.Agendable.StampTitle) + "<br/>" +
						"" + tipoMatricula + " - " + (tipoMatricula.Equals("MN") ? receta.Agendable.MatriculaNacionalNro : receta.Agendable.MatriculaProvincialNro) +
						"</div>" +
						"<div style='margin-left:30px;'>" +
						"Esta receta se debe validar online ingresando el N° de receta. <br/>" +
						"Receta de emergencia COVID-19. <br>" +
						"</div>" +
						"</div>" +
						"</div>";
			}
			else if (order is Indicacion)
			{
				// The pattern check above does not bind a variable, so the order is cast
				// explicitly here.
				Indicacion indicacion = (Indicacion)order;
				body = "<div>" +
					"<div style='font-size:14px'>" +
					"<div style='margin-left:30px'>" +
					"<img width='500px' height='100px' src='" + bannerUrl + "' />" +
					"</div>" +
					"<div style='margin-left:350px'>" +
					"<strong>Fecha: " + fecha + "</strong>" +
					"</div>" +
					"<div style='margin-left:30px;'>" +
					"<strong>" + HtmlText(order.Paciente.FullName) + "</strong>" +
					"<br/>" +
					"<strong>" + HtmlText(financiador?.Description) + " - " + HtmlText(coberturaPaciente?.NroAfiliado) + "</strong>" +
					"</div>" +
					"<div style='margin-left:30px;'>" +
					"<strong> DNI " + HtmlText(order.Paciente.Documentos.FirstOrDefault().Value) + "</strong>" +
					"<br/>" +
					"<div style='margin-left:30px;'>" +
					"<strong>Rp.</strong>" +
					"</div>" +
					"<br/>" +
					"<div style='margin-left:40px;height:480px'>" +
					"<div v-for='item in medicamentList'>";

				// Each medication prints its trade name and generic name, then its indications on
				// a separate line. There is no quantity column.
				foreach (MedicationIndication item in indicacion.Medicamentos)
				{
					body = body + "<span>" + HtmlText(item.TradeName) + "</span> - <span>" + HtmlText(item.GenericName) + "</span><br/>" + "<span>" + HtmlText(item.Indications) + "</span><br/>";
				}

				// The Indicacion layout has no signature image and no order number. The date
				// appears near the top.
				body += "</div>" +
				"</div>" +
						"<div style='margin-left:30px;'>" +
						"" + HtmlText(indicacion.Agendable.StampName) + "<br/>" +
						"" + HtmlText(indicacion.Agendable.StampTitle) + "<br/>" +
						"" + tipoMatricula + " - " + (tipoMatricula.Equals("MN") ? indicacion.Agendable.MatriculaNacionalNro : indicacion.Agendable.MatriculaProvincialNro) +
						"</div>" +
						"</div>";
			}
			else if (order is Derivacion derivacion)
			{
				// Derivacion output keeps newlines and indentation in the HTML source. A browser
				// collapses them, so they do not affect the rendered layout.
				body = "\n" +
				"<div>\n" +
				"    <div style='font-size:14px'>\n" +
				"        <div style='margin-left:30px'>\n" +
				"            <img width='500px' height='100px' src='" + bannerUrl + "' />\n" +
				"        </div>\n" +
				"        <div style='margin-left:372px'>\n" +
				"            <strong>N° de Orden.</strong>\n" +
				"        </div>\n" +
				"        <div style='margin-left:350px'>\n" +
				"            <strong>" + HtmlText(order.NroOrden) + "</strong>\n" +
				"        </div>\n" +
				"        <div style='margin-left:30px;'>\n" +
				"            <strong>" + HtmlText(derivacion.Paciente.FullName) + "</strong>\n" +
				"            <br/>\n" +
				"            <strong>" + HtmlText(financiador?.Description) + " -  " + HtmlText(plan?.Description) + " - " + HtmlText(coberturaPaciente?.NroAfiliado) + "</strong>\n" +		
				"        </div>\n" +
				"        <br/>\n" +
				"        <div style='margin-left:30px;'>\n" +
				"            <strong>Rp.</strong>\n" +
				"        </div>\n" +
				"        <br/>\n" +
				"        <div style='margin-left:40px;height:460px'>\n" +
				"            <br/>\n";

				// A blank Motivo gives a fixed heading. Otherwise the motive follows "Solicito
				// derivación para".
				if (string.IsNullOrWhiteSpace(derivacion.Motivo))
				{
					body += "\n" +
					"            Orden de derivación<br/>";
				}
				else
				{
					// Newlines become <br/> only after encoding. Replacing first would escape the
					// inserted tags into visible text.
					body = body + "\n" +
					"            Solicito derivación para " + HtmlText(derivacion.Motivo).Replace("\n", "<br/>");
				}
				body += "\n" +
				"            <div v-if='observationFinale'>\n" +
				"                <br/>\n";


				// When there is no Observacion, a summary of specialty, referred professional,
				// motive and session count is printed in its place. A null AgendableDerivado
				// prints an empty name.
				if (string.IsNullOrWhiteSpace(derivacion.Observacion))
				{
					body += $"\n                <br/>Especialidad: {HtmlText(derivacion.Especialidad.Description)}" +
					$"\n                <br/>Profesional: {HtmlText(derivacion.AgendableDerivado?.FullName)}" +
					$"\n                <br/>Motivo: {HtmlText(derivacion.Motivo)}" +
					$"\n                <br/>Maximo de Consultas: {derivacion.Sesiones}" +
					$"\n                <br/>";
				}
				else
				{
					body += HtmlText(derivacion.Observacion);
				}

				body += "\n" +
				"            </div>\n" +
				"            <div v-if='observationFinale'>\n" +
				"                <br/>";

				// The diagnosis line is written only when Diagnostico has non-whitespace text.
				if (!string.IsNullOrWhiteSpace(derivacion.Diagnostico))
				{
					body = body + "\n" +
					"                Diagnostico " + HtmlText(derivacion.Diagnostico);
				}

				// The registration number follows the same "MN" rule as the Receta layout.
				body = body + "\n" +
				"            </div>\n" +
				"        </div>\n" +
				"    </div>\n" +
				"    <img width='160' height='80' src='" + HtmlText(derivacion.Agendable.StampSignature) + "' />\n" +
				"    <div style='margin-left:30px;'>" + HtmlText(derivacion.Agendable.StampName) + "\n" +
				"        <br/>" + HtmlText(derivacion.Agendable.StampTitle) + "\n" +
				"        <br/>" + tipoMatricula + " - " + (tipoMatricula.Equals("MN") ? derivacion.Agendable.MatriculaNacionalNro : derivacion.Agendable.MatriculaProvincialNro) + "\n" +
				"    </div>\n" +
				"    <div style='margin-left:430px'>\n" +
				"        <strong>Fecha: " + fecha + "</strong>\n" +
				"    </div>\n" +
				"</div>";
			}
			// For a template path, this is the filled template. Otherwise it is the concatenated
			// layout of the matching branch.
			return body;
		}

		/// <summary>
		/// WebUtility.HtmlEncode escapes characters such as &lt;, &gt;, &amp; and quotes, and
		/// returns null for null input. Callers that need an empty string coalesce first.
		/// </summary>
		private static string HtmlText(string value)
		{
			return WebUtility.HtmlEncode(value);
		}

		/// <summary>
		/// Derives the reference number from the attachment path and looks up the patient,
		/// professional and coverage data for the act. It picks the recipient, builds the HTML
		/// body, and sends one message with orderPath attached.
		/// </summary>
		public void SendOrderByMail(string actID, string email, string urlCliente, string remitente, string orderPath, EmailSenderConfig emailConfig, string emailForzado = null, string bodyTextFile = null, List<Service> Practicas = null, string sedeId = null)
		{
			// The path must contain an underscore and the number is the text between the first
			// underscore and the next dot. For example, "orden_12345.pdf" gives "12345". A path
			// without an underscore throws before the configuration check runs.
			string fileNameFromPath = orderPath.Split('_')[1].Split('.')[0];

			// Missing client URL, sender or email configuration is reported as a configuration
			// error before any data is loaded.
			if (urlCliente == null || emailConfig == null || remitente == null)
			{
				throw new BusinessException(ErroresInternos.EmailErrorConfiguracion);
			}

			Sede sede = (sedeId != null) ? webfeelRepository.Sedes.Get(int.Parse(sedeId)) : null;

			// With a sede, its locality is passed to GetOrderData. The returned tuple is read as
			// professional, patient, fallback email, insurer, plan and member number, in Item1 to
			// Item6 order.
			var responseOrders = (sede != null) ? GetOrderData(actID, sede.Domicilio.Localidad) : GetOrderData(actID, null);

			Paciente paciente = responseOrders.Item2;
			Agendable agendable = responseOrders.Item1;
			// Recipient precedence is: a non-empty emailForzado, then the email argument, then the
			// address returned with the order data.
			email = email ?? responseOrders.Item3;

			if (!string.IsNullOrEmpty(emailForzado))
			{
				email = emailForzado;
			}

			string pacFullName = paciente.FullName;
			string asunto = fileNameFromPath;
			// The subject line is built from the client name, the patient's name and the first
			// document value, so a patient with no documents makes First() throw. The file-derived
			// number goes into the default body instead.
			string messageBody = AppConfig.Instance.WebfeelSettings.ClientName + " - Pac: " + paciente.FullName + " - DNI: " + paciente.Documentos.First().Value;
			// This default body is used only when no template file is given. A template replaces
			// it completely.
			string body = "<h2>Ordenes Digitales</h2>" +
			"<p><b>" + HtmlText(pacFullName) + "</b></p>" +
			"<p>Numero de orden/receta: " + HtmlText(asunto) + "</p>";

			if (!string.IsNullOrEmpty(bodyTextFile))
			{
				using (StreamReader streamReader = new StreamReader(bodyTextFile))
				{
					body = streamReader.ReadToEnd();
				}

				// The mail template uses its own placeholders, such as [Edad] and [DNI], and takes
				// coverage data from the tuple rather than from an order.
				body = body.Replace("[FullName]", HtmlText(paciente.FullName ?? ""))
					.Replace("[ObraSocial]", HtmlText(responseOrders.Item4 + " - " + responseOrders.Item5))
					.Replace("[NroObraSocial]", HtmlText(responseOrders.Item6 ?? ""))
					.Replace("[Edad]", paciente.Edad.ToString() ?? "")
					.Replace("[DNI]", HtmlText(paciente.Documentos[0].Value ?? ""))
					.Replace("[MedicoNombre]", HtmlText(agendable.FullName ?? ""));

				// The same "CABA" rule as in GenerateBodyPDF chooses "MN" or "MP" when a sede is
				// given. Without one, the helpers receive null.
				if (sede != null)
				{
					string tipoMatricula = ((sede.Domicilio.Localidad.Contains("CABA")) ? "MN" : "MP");
					body = body.Replace("[MedicoMatricula]", GetMedicoMatricula(agendable, tipoMatricula));
					body = body.Replace("[TipoMatricula]", GetTipoMatriculaDisplay(agendable, tipoMatricula));
				}
				else
				{
					body = body.Replace("[MedicoMatricula]", GetMedicoMatricula(agendable, null));
					body = body.Replace("[TipoMatricula]", GetTipoMatriculaDisplay(agendable, null));
				}

				// The practice block follows the same two-marker rule as the PDF templates, filled
				// from the Practicas argument.
				var result = body.Split(new string[] { "[SiPracticas]" }, StringSplitOptions.None);

				if (result.Length == 3)
				{
					body = result[0];

					if (Practicas != null && Practicas.Count > 0)
					{
						foreach (Service p in Practicas)
						{
							body += result[1].Replace("[Practica]", HtmlText(p.Description));
						}
					}

					body += result[2];
				}
			}

			try
			{
				EmailSender sender = new EmailSender();

				var response = sender.Send(new EmailMessage
				{
					Attachments = new List<string> { orderPath },
					Body = body,
					IsHtml = true,
					Subject = messageBody,
					RecipientAdresses = new List<string> { email }
				}, emailConfig, remitente);

				// A send that returns without success raises a business error. The catch below
				// then wraps it.
				if (!response.success)
				{
					throw new BusinessException(ErroresInternos.ErrorEnvioMail);
				}
			}
			catch (Exception ex)
			{
				throw new BusinessException("Ha ocurrido un error en el servicio de mails: " + ex.Message);
			}
		}
	}
}
