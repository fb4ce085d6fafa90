// Stand-in for a client's installer, as the update server hands it out: appends "<its file name> started" to clients.log.
class Installer {
    static void Main() {
        System.IO.File.AppendAllText("clients.log", System.IO.Path.GetFileName(typeof(Installer).Assembly.Location) + " started\n");
    }
}
