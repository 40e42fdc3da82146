/*
 * Names the blob storage back ends; Azure is an alias of AzureBlob and shares its value 0.
 */
using Selrivo.Core.Commom.Settings;
using Microsoft.Extensions.Configuration;
using Selrivo.Core.Commom.Controllers;
using Selrivo.Core.Commom.Models;
using Newtonsoft.Json;
using Selrivo.Core.Commom.Extensions;

namespace Selrivo.Core.Commom.Settings
{
    public enum BlobStorageProviders { AzureBlob, FileSystem, GoogleCloud, WebApiProxy, Azure = AzureBlob }
}
