namespace MyNamespace
{
    public delegate void GetItemDisplayTextEventHandler(object sender, GetItemDisplayTextEventArgs e);
}
