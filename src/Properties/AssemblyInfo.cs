// log4net reads its configuration from the program's App.config.
[assembly: log4net.Config.XmlConfigurator(Watch = false)]
