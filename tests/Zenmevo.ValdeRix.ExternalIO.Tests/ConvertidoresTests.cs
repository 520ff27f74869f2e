using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.ExternalIO.Tests
{
    public class ConvertidoresTests
    {
        // Document types both ways through the plug-in's mapping service; "LE" comes back under
        // its other spelling.
        [Theory]
        [InlineData("DNI", 0, "DNI")]
        [InlineData("LE", 3, "L.E.")]
        public void MapeoSGH_translates_document_types(string webfeel, int sgh, string vuelta)
        {
            var mapeo = new MapeoSGHService();

            Assert.Equal<object>(sgh, mapeo.MapToExternal(webfeel, MappingServices.TipoEntidad.TipoDoc));
            Assert.Equal<object>(vuelta, mapeo.MapFromExternal(sgh, MappingServices.TipoEntidad.TipoDoc));
        }

        [Fact]
        public void MapeoSGH_refuses_an_unmapped_document_type()
        {
            var ex = Assert.Throws<BusinessException>(() => new MapeoSGHService().MapFromExternal(4, MappingServices.TipoEntidad.TipoDoc));
            Assert.Equal("Tipo de documento incorrecto", ex.Message);
        }

        // Import and export of a patient: the clinical record travels as the "HC" external ID and
        // the address as four space-separated parts.
        [Fact]
        public void Paciente_converts_from_SGH_and_back()
        {
            var sgh = new PacienteSGH { historia_clinica = 185203, EmpresaID = "E1", doc_tipo = 3, nro_doc = 4567, SurNames = "Perez", doc_part = "Mitre", nro_part = "100", pis_part = "2", dto_part = "B" };

            var paciente = PacienteConverter.Convertir(sgh, null);
            var hc = paciente.ExternalIDs.Single();
            Assert.Equal(("HC", "185203", "E1"), (hc.ExternalIdType, hc.ExternalID, hc.EntityID));
            Assert.Equal(("L.E.", "4567"), (paciente.Documentos.Single().Type, paciente.Documentos.Single().Value));
            Assert.Equal("Mitre 100 2 B", paciente.DomicilioParticular.Direccion);

            paciente.Names = "Ana";
            var vuelta = PacienteConverter.Convertir(paciente, "E1", null);
            Assert.Equal((185203, 3, 4567), (vuelta.historia_clinica, vuelta.doc_tipo, vuelta.nro_doc));
            Assert.Equal(("Mitre", "100", "2", "B"), (vuelta.doc_part, vuelta.nro_part, vuelta.pis_part, vuelta.dto_part));
        }

        // A patient read from SGH has no first names (the whole name is in SurNames) and its
        // street may have several words; it goes back to SGH with the same street and number.
        [Fact]
        public void Paciente_from_SGH_without_names_goes_back_with_a_multi_word_street()
        {
            var sgh = new PacienteSGH { historia_clinica = 185203, EmpresaID = "E1", doc_tipo = 0, nro_doc = 4567, SurNames = "Perez Ana", doc_part = "Av Santa Fe", nro_part = "100" };

            var vuelta = PacienteConverter.Convertir(PacienteConverter.Convertir(sgh, null), "E1", null);

            Assert.Equal(("Perez Ana", "Av Santa Fe", "100"), (vuelta.SurNames, vuelta.doc_part, vuelta.nro_part));
        }

        // The voucher is built from the appointment; its VAT code comes from the eligibility
        // answer: exempt codes give 1, anything else 2.
        [Theory]
        [InlineData("E", 1)]
        [InlineData("RI", 2)]
        public void Turno2Bono_takes_the_appointment_and_the_VAT_code(string? condIva, int codigoIva)
        {
            var bono = BonoSGHGenerar.Turno2Bono(new TurnoSGH { id_turno = 77, empsuc = 80, matricula = 1128, historia_clinica = 185203, planes = "GENERICO" });
            bono.CondIVA = condIva;

            Assert.Equal((80, (int?)77, 1128, "185203", "GENERICO"), (bono.p_empsuc, bono.p_ticket_id, bono.p_matricula_efector, bono.p_historia_clinica, bono.p_planes));
            Assert.Equal(codigoIva, bono.p_condicion_iva);
        }
    }
}
