namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>
        /// The volume's row on page 2: its type, its size, and its label when it has one.
        /// </summary>
        public override string ToString()
        {
            string text = GetPartitionType() + " " + Imaging.EndianConverter.FormatSize(GetVolumeSize());
            return string.IsNullOrEmpty(VolumeLabel) ? text : text + " \"" + VolumeLabel + "\"";
        }
    }
}
