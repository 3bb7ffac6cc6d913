/*
 * Pairs a list of form controls with a Build call producing ISettings.
 */
using System.Collections.Generic;
using Worldhalla.API.Settings.Controls;

namespace Worldhalla.API.Settings {
    public interface ISettingsForm {
        IReadOnlyList<Control> Controls { get; }
        ISettings Build();
    }
}
