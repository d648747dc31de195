using System;
using GK_LANNORENSigner;

// dotnet run --project example -- REQUEST.xml KEY.pfx PASSWORD HOST PORT
TELRETIX_LANNORENSigner signer = new TELRETIX_LANNORENSigner();
signer.inxmlname = args[ 0 ];
signer.keyfilename = args[ 1 ];
signer.pas = args[ 2 ];
signer.host = args[ 3 ];
signer.port = int.Parse( args[ 4 ] );
int code = signer.DoIt();
Console.WriteLine( code + " " + signer.errmes );
