namespace PluginMain.Dtos;

public enum PathItemType
{
    FOLDER,
    FILE
}
