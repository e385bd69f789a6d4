using System;
using System.Collections.Generic;

namespace PelnoRo.Models
{
    /// <summary>One page of the backend's game listing (GET games).</summary>
    [Serializable]
    public class GamesPageDto
    {
        public List<SharedGameDto> games { get; set; } = new List<SharedGameDto>();
    }
}
