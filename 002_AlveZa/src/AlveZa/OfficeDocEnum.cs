namespace AlveZa
{
    public enum OfficeDocEnum { Docx, Xlsx }
}
