@echo off
rem Builds the history database of every collected model folder beside this script, with the
rem telretia runtime installed for Revit {{RevitYear}} and the Revit API from '{{RevitFolder}}'.
powershell -NoProfile -ExecutionPolicy Bypass -Command ^
  "$ErrorActionPreference = 'Stop';" ^
  "[void][Reflection.Assembly]::LoadFrom('{{RevitFolder}}\RevitAPI.dll');" ^
  "$runtime = Get-ChildItem -Path (Join-Path $env:APPDATA 'Autodesk\Revit\Addins\{{RevitYear}}'), (Join-Path $env:ProgramData 'Autodesk\Revit\Addins\{{RevitYear}}') -Filter telretia.dll -Recurse -ErrorAction SilentlyContinue | Sort-Object LastWriteTime | Select-Object -Last 1;" ^
  "if ($runtime -eq $null) { Write-Host 'telretia.dll not found.'; exit 1 };" ^
  "$database = [Reflection.Assembly]::LoadFrom($runtime.FullName).GetType('telretia.Modules.DocumentEditHistory.DocumentEditHistoryDatabase', $true);" ^
  "$build = $database.GetMethod('BuildCollection', [Reflection.BindingFlags]'Static, NonPublic');" ^
  "foreach ($folder in Get-ChildItem -Path '%~dp0.' -Directory) {" ^
  "  if (Test-Path (Join-Path $folder.FullName 'snapshots')) {" ^
  "    Write-Host ('Building: ' + $folder.FullName);" ^
  "    $result = $build.Invoke($null, @($folder.FullName, [Environment]::ProcessorCount, $null));" ^
  "    if ($result -eq $null) { Write-Host 'Another process builds this database.' } else { Write-Host ('Snapshots: ' + $result.Total) } } }"
pause
