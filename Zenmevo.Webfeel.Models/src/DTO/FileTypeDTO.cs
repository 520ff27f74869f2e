/*
 * Copies FileType entities into a flat Id and Description shape. MapFileTypes converts a whole
 * list by calling the copying constructor on each item, so a single null entry throws and stops
 * the whole conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class FileTypeDTO
    {
        public int Id { get; set; }

        public string Description { get; set; }

        public FileTypeDTO()
        {

        }


        public FileTypeDTO(FileType fileType)
        {
            if (fileType == null)
            {
                throw new ArgumentNullException();
            }
            Id = fileType.Id;
            Description = fileType.Description;
        }

        /// <summary>
        /// Throws on a null list; an empty list gives an empty result, and the order is kept.
        /// </summary>
        public static List<FileTypeDTO> MapFileTypes(List<FileType> fileTypes)
        {
            if (fileTypes == null)
            {
                throw new ArgumentNullException();
            }

            List<FileTypeDTO> fileTypeDTOs = fileTypes.Select(fileType =>
            {
                return new FileTypeDTO(fileType);
            }).ToList();

            return fileTypeDTOs;

        }

    }
}
