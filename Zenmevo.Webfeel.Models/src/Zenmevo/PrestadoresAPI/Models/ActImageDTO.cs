/*
 * Describes one study image with date, title, professional, study id and token, mapped by
 * System.Text.Json from Spanish JSON names. `Date` is not nullable, so a missing "Fecha" leaves
 * `DateTime.MinValue`.
 */
using System;
using System.Text.Json.Serialization;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class ActImageDTO
    {
        [JsonPropertyName("Fecha")]
        public DateTime Date { get; set; }

        [JsonPropertyName("Titulo")]
        public string Title { get; set; }

        [JsonPropertyName("Profesional")]
        public string Professional { get; set; }

        [JsonPropertyName("IdEstudio")]
        public string StudyId { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; }
    }
}
