/*
 * Describes a viewer entry for an act, extending ActDTO with professional, category, child acts,
 * token, date and study flags, plus a paged wrapper for lists of these entries.
 */
using Zenmevo.Webfeel.Models.DTO;
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class ActVisorHeader : ActDTO
    {
        public string Profesional { get; set; }
        public string Categoria { get; set; }
        public List<ActDTO> Hijos { get; set; }
        public string Token { get; set; }
        public DateTime? Date { get; set; }
        public string Title { get; set; }
        public string StudyId { get; set; }
        public bool? Inhibido { get; set; }
        public bool? FlagAllStudies { get; set; }
    }

    public class ActVisorPagedResult
    {
        public List<ActVisorHeader> Items { get; set; }
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Treats Page as 1-based. With Total 25 and PageSize 10, page 2 covers 20 items, so
        /// HasMore is true. Page 3 covers 30, so it is false.
        /// </summary>
        public bool HasMore => Page * PageSize < Total;
    }
}
