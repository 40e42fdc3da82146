/*
 * License type and period. Expiration is not nullable, so an unset one is DateTime.MinValue.
 */
using System;

namespace Selrivo.Core.Commom.Models;

public class LanlaRiaLicense {
    public DateTime? StartDate { get; set; }
    public DateTime Expiration { get; set; }
    public LicenseTypes LicenseType { get; set; }
}
