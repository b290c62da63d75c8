/*
 * A client-update notice with no message and a fresh random Guid id for each instance; its
 * properties carry the update link and the informed and downloading flags.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;

    public class NewClientUpdateAction : UserAction
    {
        public bool IsInformed { get; set; }

        public string UpdateLink { get; set; }

        public bool RedHatSeven { get; set; }

        public bool IsDownloading { get; set; }

        public NewClientUpdateAction() : base(Guid.NewGuid().ToString(), null)
        {
        }

        public override string Type => "clientUpdate";
    }
}
