all: bin/meet-audio.exe

bin/meet-audio.exe: src/meet-audio.cs src/meet-audio.csproj
	dotnet build src/meet-audio.csproj -o bin

test: all
	dotnet test tests

.PHONY: all test
