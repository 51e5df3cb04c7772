/*
 * Runs the install check and prints its result to the console.
 */
#:project ../src/CheckGabonetDB.csproj
Console.WriteLine(new CheckGabonetDB.CheckGabonetInstall().GetResult());
