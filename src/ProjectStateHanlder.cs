/*
 * Serializable pairing of a project name with its recorded State entries.
 */
using System;
using System.Collections.Generic;

namespace LordeTec
{
    [Serializable]
    public class ProjectStateHanlder
    {
        public string projectName { get; set; }
        public List<State> states { get; set; }
    }
}
