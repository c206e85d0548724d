<%@ WebService Language="C#" Class="SVProcess.SVProcess, SVProcess" %>
