using System;

namespace CommonRegister.Models
{
    /// <summary>
    /// A view model whose view hands it its cancel, close and confirm actions.
    /// </summary>
    public interface IViewFace
    {
        Action Cancel { get; set; }
        Action Close { get; set; }
        Action Sure { get; set; }
    }
}
