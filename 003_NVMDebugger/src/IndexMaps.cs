/*
 * Two static string-to-integer lookup tables shared across the program; both start null because
 * neither has an initializer.
 */
using System.Collections.Generic;
using System.Drawing.Design;
using System.Windows.Forms;

class IndexMaps
{
    static internal Dictionary<string, int> Primary;
    static internal Dictionary<string, int> Secondary;
}
