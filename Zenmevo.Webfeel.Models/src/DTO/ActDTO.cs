/*
 * Carries a short summary of an act: its ID, last update time, type ID and description, an
 * optional renderer type and a JSON path string.
 */
using Zenmevo.Webfeel.Models.Entities;
using System;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class ActDTO
    {
        public string ActID { get; set; }
        public System.DateTime LastUpdateDT { get; set; }
        public int ActTypeID { get; set; }
        public int? RendererType { get; set; }
        public string ActTypeDesc { get; set; }
        public string ActTypePathJson { get; set; }
    }
}
