// Atlas, application d'exemple du serveur de remplacement (stubs/editeur).
System.Console.WriteLine("Atlas");
