using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared;

// ReSharper disable StringLiteralTypo

#pragma warning disable CS0169 // Remove unused private members

namespace Norvanex
{
    using global::Deku.Services.Controls;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
}
