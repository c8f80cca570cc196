using System.Net.Http;
using System.Net.Http.Json;

using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Fentevex.Shared;
using Fentevex.Shared.Auth;
using Fentevex.Shared.Components;
using Fentevex.Shared.Layout;
using Fentevex.Shared.Services;
using Fentevex.Shared.Services.Sync;
using Fentevex.Shared.State;
